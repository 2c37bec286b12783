/*
 * Forwards pointer events on a non-row zone to the drag host, which decides what a hold, a drag
 * and its end do. This component keeps no state of its own.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>A zone of the manage-games panel (sharing, field) that starts a drag after a long press.</summary>
    public class UserGamesDragSource : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, ICancelHandler, IDragHandler, IEndDragHandler
    {
        public UserGamesTransferSourceKind SourceKind;
        public IUserGamesDragHost Host;
        public Image Highlight;

        public void OnPointerDown(PointerEventData eventData)
        {
            if (Host == null)
            {
                return;
            }
            // Whether a hold may arm a drag is decided at press time from the source kind and the
            // host's field-drag flag; the host gets that decision with the press.
            bool canArm = UserGamesTapDragClassifier.CanArmDrag(SourceKind, false, Host.CanBeginFieldDrag);
            Host.OnHoldPressBegan(SourceKind, null, null, eventData.position, canArm, Highlight);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            Host?.OnHoldPressEnded(eventData.position);
        }

        public void OnCancel(BaseEventData eventData)
        {
            Host?.OnHoldPressCancelled();
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Drag moves reach the host only while a transfer is active, so movement before a hold
            // has armed is ignored.
            if (Host != null && Host.IsTransferActive)
            {
                Host.UpdateTransfer(eventData);
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            Host?.OnDragGestureEnded(eventData.position);
        }
    }
}
