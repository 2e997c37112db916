using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    public sealed class WorldMarkerView : MonoBehaviour
    {
        private const float Lifetime = 4f;
        private float createdAt;
        private Transform diamond;
        private Material material;

        public static WorldMarkerView Create(Vector3 position, Vector3 normal, Color color, string label)
        {
            var root = new GameObject("World Marker");
            // Offset along the surface normal so the diamond's halves do not z-fight the floor they
            // are meant to indicate.
            root.transform.position = position + normal.normalized * 0.04f;
            var marker = root.AddComponent<WorldMarkerView>();
            marker.createdAt = Time.unscaledTime;

            var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "Marker Diamond";
            UnityProxy.Destroy(body.GetComponent<Collider>());
            body.transform.SetParent(root.transform, false);
            body.transform.localPosition = normal.normalized * 0.42f;
            body.transform.localRotation = Quaternion.Euler(45f, 45f, 0f);
            body.transform.localScale = Vector3.one * 0.14f;
            marker.diamond = body.transform;
            marker.material = body.GetComponent<Renderer>().material;
            marker.material.color = color;

            var words = new GameObject("Marker Label");
            words.transform.SetParent(root.transform, false);
            words.transform.localPosition = normal.normalized * 0.68f;
            var text = words.AddComponent<TextMeshPro>();
            text.text = string.IsNullOrWhiteSpace(label) ? "MARK" : label;
            text.fontSize = 2.4f;
            text.alignment = TextAlignmentOptions.Center;
            text.color = color;
            text.outlineColor = new Color32(43, 36, 31, 255);
            text.outlineWidth = 0.22f;
            text.rectTransform.sizeDelta = new Vector2(2.5f, 0.5f);
            return marker;
        }

        private void LateUpdate()
        {
            var age = Time.unscaledTime - createdAt;
            if (age >= Lifetime)
            {
                UnityProxy.Destroy(gameObject);
                return;
            }
            if (diamond)
            {
                diamond.Rotate(0f, 90f * Time.unscaledDeltaTime, 0f, Space.World);
                diamond.localScale = Vector3.one * PulseScale(age);
            }
            // The label billboards toward whoever is looking, so it stays readable from any angle
            // without being left behind when the viewer circles to read it.
            var camera = Camera.main;
            var label = transform.Find("Marker Label");
            if (camera && label)
            {
                label.rotation = Quaternion.LookRotation(label.position - camera.transform.position);
            }
        }

        private void OnDestroy()
        {
            if (material)
            {
                UnityProxy.Destroy(material);
            }
        }

        // Pure on purpose: the pulse is feedback dressing with no simulation behind it, so it can be
        // tested without the real age of a real marker.
        public static float PulseScale(float age)
        {
            return 0.14f * (1f + Mathf.Sin(age * Mathf.PI * 4f) * 0.12f);
        }
    }
}
