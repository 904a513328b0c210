/*
 * Holds tuning values for curvature-based feature detection, with GetDefault as a preset.
 */
namespace LanlaZa.SurfaceReconstruction
{
    public struct FeatureDetectionSettings
    {
        public double CurvatureEstimationRadius;
        public double CurvatureSmoothingRadius;
        public double FeatureCurvatureThreshold;
        public int MaximalPointsPerMm3;
        public double MinPointWeightThreshold;

        /// <summary>
        /// new FeatureDetectionSettings() is all zeros, unlike this preset, which sets a nonzero
        /// estimation radius, curvature threshold and point cap.
        /// </summary>
        public static FeatureDetectionSettings GetDefault()
        {
            return new FeatureDetectionSettings
            {
                CurvatureEstimationRadius = 0.5,
                CurvatureSmoothingRadius = 0.0,
                FeatureCurvatureThreshold = 0.00075,
                MaximalPointsPerMm3 = 500,
                MinPointWeightThreshold = 0.0
            };
        }
    }
}
