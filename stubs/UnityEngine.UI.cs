// Stand-in for Unity's UI package: the image, button and layout components that keep their
// settings, and the event system that holds the selected object. Nothing is drawn.
namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;
        public bool preserveAspect;
        public bool raycastTarget = true;
        public Color color = new Color(1f, 1f, 1f);
        public RectTransform rectTransform => transform as RectTransform;
    }

    public struct ColorBlock
    {
        public Color disabledColor;
    }

    public class Button : Behaviour
    {
        public ColorBlock colors;
        public bool interactable = true;
        public bool IsInteractable() { return interactable; }
    }

    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
        private void OnEnable() { current = this; }
    }
}
