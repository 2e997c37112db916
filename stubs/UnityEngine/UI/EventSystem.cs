// Stand-in for UnityEngine.EventSystems (Unity UI): the current EventSystem (first enabled one) and its selection;
// pointer clicks are delivered by calling IPointerClickHandler.OnPointerClick directly.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
    }

    public class EventSystem : MonoBehaviour
    {
        static readonly List<EventSystem> active = new();
        GameObject selected;

        public static EventSystem current => active.Count > 0 ? active[0] : null;
        public GameObject currentSelectedGameObject => selected;

        public void SetSelectedGameObject(GameObject selected) => this.selected = selected;

        void OnEnable() => active.Add(this);
        void OnDisable() => active.Remove(this);
    }
}
