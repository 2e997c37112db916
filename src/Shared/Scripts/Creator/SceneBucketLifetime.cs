/*
 * Ties a FeatherDL bucket to the scene that holds this object, creating it in Awake and disposing
 * it on destroy.
 */
using Mosaic.Feather.Runtime.DependencyLocation;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Creator
{
    /// <summary>
    /// The very low order value makes this Awake run ahead of scripts with higher order values.
    /// </summary>
    [DefaultExecutionOrder(-11000)]
    public sealed class SceneBucketLifetime : MonoBehaviour
    {
        private Scene scene;
        private bool created;

        private void Awake()
        {
            scene = gameObject.scene;
            FeatherDL.CreateBucket(scene);
            created = true;
        }

        private void OnDestroy()
        {
            // The flag makes disposal happen at most once, and only after Awake created the
            // bucket.
            if (!created) return;
            FeatherDL.DisposeBucket(scene);
            created = false;
        }
    }
}
