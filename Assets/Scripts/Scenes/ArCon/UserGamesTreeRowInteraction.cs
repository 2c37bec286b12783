/*
 * Per-row pointer handler for the user games tree. It shares one press between a hold-and-drag
 * transfer owned by Host and scrolling of the nearest parent ScrollRect. Pointer down reports the
 * press to Host, with whether a drag may be armed. Drag events go to Host while its transfer is
 * active and are forwarded to the ScrollRect otherwise, so a row that is not a Button still
 * scrolls its list.
 */
namespace Assets.Scripts.Scenes.ArCon
{
    using Assets.Scripts.Conf;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    /// <summary>
    /// Listens even when the cell is not a Button: collection selection and press-drag transfer.
    /// </summary>
    public sealed class UserGamesTreeRowInteraction : MonoBehaviour,
        IPointerDownHandler, IPointerUpHandler, ICancelHandler,
        IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public NodeInfo Node;
        public IUserGamesDragHost Host;

        private ScrollRect parentScroll;

        public void OnPointerDown(PointerEventData eventData)
        {
            // Without both Host and Node assigned, the press is ignored.
            if (Host == null || Node == null)
                return;

            UserGamesTransferSourceKind kind = Node.IsFolder
                ? UserGamesTransferSourceKind.StorageFolder
                : UserGamesTransferSourceKind.StorageFile;

            // Whether a drag may be armed also depends on whether the node's path is a protected
            // root.
            bool canDrag = UserGamesTapDragClassifier.CanArmDrag(
                kind,
                Node.IsFolder,
                canArmZone: true,
                StringStoreOps.IsProtectedRoot(Node.FullPath));

            Host.OnHoldPressBegan(kind, Node.FullPath, Node, eventData.position, canDrag, GetComponent<Image>());
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            Host?.OnHoldPressEnded(eventData.position);
        }

        public void OnCancel(BaseEventData eventData)
        {
            Host?.OnHoldPressCancelled();
        }

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            ParentScroll()?.OnInitializePotentialDrag(eventData);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (Host != null && Host.IsTransferActive)
            {
                // Marks the gesture as no click and keeps the ScrollRect from starting its own
                // drag.
                eventData.eligibleForClick = false;
                return;
            }

            ParentScroll()?.OnBeginDrag(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (Host != null && Host.IsTransferActive)
            {
                Host.UpdateTransfer(eventData);
                return;
            }

            ParentScroll()?.OnDrag(eventData);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            bool transferActive = Host != null && Host.IsTransferActive;
            ScrollRect scroll = ParentScroll();

            if (!transferActive)
            {
                if (scroll != null)
                    scroll.OnEndDrag(eventData);
            }
            else if (scroll != null)
            {
                // During a transfer the scroll drag is still ended, then its inertia is stopped so
                // the list does not keep moving.
                eventData.eligibleForClick = false;
                scroll.OnEndDrag(eventData);
                scroll.StopMovement();
            }

            // Host hears of the gesture end whether or not a transfer was active.
            Host?.OnDragGestureEnded(eventData.position);
        }

        private ScrollRect ParentScroll()
        {
            // Looked up lazily and cached once found; while none is found, the search repeats on
            // every call.
            if (parentScroll == null)
                parentScroll = GetComponentInParent<ScrollRect>();
            return parentScroll;
        }
    }
}
