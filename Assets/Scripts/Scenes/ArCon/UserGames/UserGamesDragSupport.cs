/*
 * Declares the shared vocabulary for moving items in the user games browser: where a transfer
 * starts, where it can land, and which operation the pair names. Pointer intent takes one of three
 * values: Pending, Scroll or ArmDrag. IUserGamesDragHost is the contract a browser host
 * implements. It reports whether a transfer is active and from which source, accepts the begin,
 * update, end and drop calls for a transfer, and takes hover changes for drop targets. It also
 * receives row taps and the begin, end and cancel of hold presses.
 */
using Assets.Scripts.Conf;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
  public enum UserGamesTransferSourceKind
  {
    None,
    FieldContent,
    SharingClipboard,
    StorageFile,
    StorageFolder
  }

  public enum UserGamesTransferTargetKind
  {
    None,
    Folder,
    SharingClipboard,
    FieldContent,
    StorageFile,
    QrCode
  }

  public enum UserGamesTransferOp
  {
    None,
    SaveFieldToFolder,
    ShareField,
    ShareStoredFile,
    LoadStoredFile,
    PasteClipboardToFolder,
    PasteClipboardToField,
    MoveStoredItem,
    UniteIntoGameList,
    GenerateQrFromStoredFile,
    GenerateQrFromField
  }

  public interface IUserGamesDragHost
  {
    bool IsTransferActive { get; }
    UserGamesTransferSourceKind ActiveSource { get; }

    bool CanBeginFieldDrag { get; }

    void BeginTransfer(UserGamesTransferSourceKind source, string storageFilePath);
    void UpdateTransfer(PointerEventData eventData);
    void EndTransfer();
    void CompleteDrop(UserGamesTransferTargetKind target, string folderPath);
    void SetDropHover(UserGamesDropTarget target, bool hovered);

    void OnRowTapped(NodeInfo node);

    // node may be null for an empty VERTICAL_LIST — long press then targets that list folder.
    // highlight — the row being pressed (its background flashes on long press); may be null.
    void OnHoldPressBegan(
      UserGamesTransferSourceKind source,
      string storageFilePath,
      NodeInfo node,
      Vector2 screenPos,
      bool canArm,
      Image highlight);

    void OnHoldPressEnded(Vector2 screenPos);
    void OnHoldPressCancelled();
    void OnDragGestureEnded(Vector2 screenPos);
  }

  public enum UserGamesPointerIntent
  {
    Pending,
    Scroll,
    ArmDrag
  }
}
