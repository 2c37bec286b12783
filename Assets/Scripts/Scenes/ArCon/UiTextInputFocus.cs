using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Assets.Scripts.Scenes.ArCon {
  /// <summary>Bildschirmtastatur nicht übers Tipfeld legen, solange fokussierte TMP-Eingabe aktiv tippt.</summary>
  public static class UiTextInputFocus {
    /// <summary>True wenn ein aktives, bedienbares UI-Tipfeld den Fokus hat.</summary>
    public static bool IsAnyTmpInputFocused() {
      var es = EventSystem.current;
      // With no EventSystem in the scene, nothing can hold UI focus.
      if (es == null)
        return false;
      return IsSelectedTmpInputBlockingKeyboard(es.currentSelectedGameObject);
    }

    public static bool IsSelectedTmpInputBlockingKeyboard(GameObject selected) {
      if (selected == null)
        return false;
      // Kind-Objekte eines TMP_InputField (z. B. TextViewport) tragen die Komponente nicht selbst
      var field = selected.GetComponent<TMP_InputField>();
      if (field == null)
        field = selected.GetComponentInParent<TMP_InputField>();
      return IsTmpInputBlockingKeyboard(field);
    }

    public static bool IsTmpInputBlockingKeyboard(TMP_InputField field) {
      // True only when the field is non-null, focused, interactable and active in the hierarchy. A
      // null field gives false.
      return field != null
        && !field.isFocused
          ? false
          : field != null
          && field.isFocused
          && field.interactable
          && field.gameObject.activeInHierarchy;
    }
  }
}
