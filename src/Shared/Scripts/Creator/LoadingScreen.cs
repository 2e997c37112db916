/*
 * Drives a loading overlay. Show makes it visible and input-blocking, and resets progress, step
 * text and error. Callers then update it through the setters until Hide makes it invisible, stops
 * it catching pointer input and deactivates the object.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Creator
{
    public sealed class LoadingScreen : MonoBehaviour
    {
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private Slider progress;
        [SerializeField] private TMP_Text stepLabel;
        [SerializeField] private TMP_Text errorLabel;

        public void Show(string step)
        {
            gameObject.SetActive(true);
            canvasGroup.alpha = 1f;
            canvasGroup.blocksRaycasts = true;
            SetProgress(0f);
            SetStep(step);
            SetError(string.Empty);
        }

        public void Hide()
        {
            canvasGroup.alpha = 0f;
            canvasGroup.blocksRaycasts = false;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Values outside 0..1 are clamped, so 1.4 shows as full and -0.2 as empty.
        /// </summary>
        public void SetProgress(float value) => progress.value = Mathf.Clamp01(value);
        public void SetStep(string value) => stepLabel.text = value ?? string.Empty;
        public void SetError(string value)
        {
            errorLabel.text = value ?? string.Empty;
            // The error label is hidden whenever the message is null or empty, so the reset in
            // Show also hides it.
            errorLabel.gameObject.SetActive(!string.IsNullOrEmpty(value));
        }
    }
}
