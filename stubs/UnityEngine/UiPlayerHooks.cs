// Stand-in for Unity: how the host (player/ and the tests) reaches the UI, through PlayerLoop.ClickHandler and
// PlayerLoop.TypeHandler.
// - click <path>: a tap at the centre of the object's rect, delivered to it as the input module would (pointer down
//   to it or its nearest handling parent, which selects a Selectable; then pointer up and click). A Button or
//   Toggle reacts only when interactable.
//   click <text path>#<link id or index>: the same tap at the link's place on the text (TMP_TextUtilities rules).
//   click <dropdown path>#<index or option text>: opens the dropdown and picks that option (onValueChanged).
// - type <path> <text>: into a TMP_InputField (see TMP_InputField.TypeByUser); for a TMP_Dropdown, picks the option
//   with that text or index; for a Slider, sets that value (a number, invariant culture).
using System.Globalization;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    internal static class UiPlayerHooks
    {
        private static bool Reachable(GameObject go) =>
            go.activeInHierarchy && Canvas.IsShown(go.transform);

        internal static bool Click(GameObject go, string part)
        {
            if (!Reachable(go))
            {
                return false;
            }
            Vector2 at = go.transform is RectTransform rect ? rect.worldRect.center : (Vector2)go.transform.position;
            if (part != null)
            {
                TMP_Dropdown dropdown = go.GetComponent<TMP_Dropdown>();
                if (dropdown != null)
                {
                    return Tap(go, at) && dropdown.Choose(part);
                }
                TMP_Text label = go.GetComponent<TMP_Text>();
                Vector2? link = label != null ? label.LinkPoint(part) : null;
                if (link == null)
                {
                    return false;
                }
                at = link.Value;
            }
            return Tap(go, at);
        }

        private static bool Tap(GameObject go, Vector2 at)
        {
            PointerEventData e = PointerInput.Press(EventSystem.current, go, at);
            return PointerInput.Release(e, go);
        }

        internal static bool Type(GameObject go, string text)
        {
            if (!Reachable(go))
            {
                return false;
            }
            TMP_InputField field = go.GetComponentInParent<TMP_InputField>();
            if (field != null)
            {
                return field.TypeByUser(text);
            }
            TMP_Dropdown dropdown = go.GetComponent<TMP_Dropdown>();
            if (dropdown != null)
            {
                dropdown.Show();
                return dropdown.Choose(text);
            }
            Slider slider = go.GetComponent<Slider>();
            if (slider != null && slider.IsActive() && slider.IsInteractable()
                && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                slider.value = value;
                return true;
            }
            return false;
        }
    }
}
