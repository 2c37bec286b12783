// SKELETON (issue 6): compiles the callers; real behaviour pending.
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon.Ui
{
    /// <summary>The ring that marks the keyboard focus on a selectable.</summary>
    public class ArConSelectableFocusRing : MonoBehaviour
    {
        public static void Ensure(Selectable selectable)
        {
        }
    }
}
