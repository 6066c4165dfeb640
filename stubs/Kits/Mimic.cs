// Stand-in for a third-party asset-kit script: MimicSpace.Mimic (a procedural legged crawler body).
using UnityEngine;

namespace MimicSpace
{
    public class Mimic : MonoBehaviour
    {
        /// <summary>Body velocity the legs step along (set by whoever moves the body).</summary>
        public Vector3 velocity;

        /// <summary>Radius around the body within which a new foot is placed.</summary>
        public float newLegRadius = 3f;

        public float minLegDistance = 4.2f;

        public float maxLegDistance = 6.3f;

        /// <summary>When true, a foot is placed even where the body hides it.</summary>
        public bool ignoreFootBodyOcclusion;

        /// <summary>Up direction of the surface the crawler stands on.</summary>
        public Vector3 surfaceUp = Vector3.up;

        /// <summary>The same value as the surfaceUp field.</summary>
        public Vector3 SurfaceUp => surfaceUp;
    }
}
