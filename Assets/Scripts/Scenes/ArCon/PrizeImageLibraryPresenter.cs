/*
 * Shows the prize image library loaded from the tournament API and lets the user upload, rename
 * and delete images, or, when opened with a pick callback, choose one and close. The loaded list,
 * the loading and busy flags, and the id of the row being renamed together decide what BuildBody
 * draws, and every change rebuilds the body from them. Open and OpenPicker reset the rename state
 * and must call OpenDialog before Reload, because Reload does nothing while the dialog is closed.
 * Each successful upload, rename or delete ends by running LoadRoutine again, so the list always
 * comes back from the server rather than being patched locally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.Auth;
using static Assets.Scripts.Auth.TournamentApi;
using Assets.Scripts.Conf;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>Prize image library dialog; it also acts as a picker when opened with a pick callback.</summary>
    public sealed class PrizeImageLibraryPresenter : TournamentDialogBase
    {
        /// <summary>
        /// Last list returned by the server; a failed load replaces it with an empty list, so
        /// BuildBody never iterates null.
        /// </summary>
        private List<PrizeImage> images = new List<PrizeImage>();
        /// <summary>
        /// Text of the upload name field, kept across rebuilds and cleared only after a successful
        /// upload.
        /// </summary>
        private string uploadName = "";
        private string renameDraft = "";
        /// <summary>
        /// Id of the single image whose row is drawn as a rename editor, or null when no row is
        /// being renamed; renameDraft holds that editor's text.
        /// </summary>
        private int? renamingId;
        /// <summary>
        /// While loading is set, the body shows a loading line in place of the rows. busy is raised
        /// from the start of image picking or renaming until the server answers, and the upload and
        /// save buttons ignore clicks while it is set.
        /// </summary>
        private bool loading, busy;
        /// <summary>
        /// A non-null onPicked puts the dialog in picker mode: rows become clickable and deleting
        /// is turned off. onRenamed lets the caller refresh its own copy of an image after a
        /// rename.
        /// </summary>
        private Action<PrizeImage> onPicked, onRenamed;

        public PrizeImageLibraryPresenter(DispatcherScript dispatcher, TournamentUi owner)
            : base(dispatcher, owner, "PrizeImageLibraryRoot", TournamentUi.LibrarySortingOrder)
        {
        }

        protected override string Title => HexLocalization.Get("tournament.image.title");

        /// <summary>
        /// Plain library mode: callbacks left over from an earlier picker session are cleared so
        /// rows are not pickable.
        /// </summary>
        public void Open()
        {
            onPicked = null;
            onRenamed = null;
            renamingId = null;
            renameDraft = "";
            OpenDialog();
            Reload();
        }

        /// <summary>
        /// Picker mode: picked runs once with the chosen or newly uploaded image; renamed is
        /// optional.
        /// </summary>
        public void OpenPicker(Action<PrizeImage> picked, Action<PrizeImage> renamed = null)
        {
            onPicked = picked;
            onRenamed = renamed;
            renamingId = null;
            renameDraft = "";
            OpenDialog();
            Reload();
        }

        private void Reload()
        {
            if (IsOpen) Run(LoadRoutine());
        }

        /// <summary>
        /// The body is rebuilt twice: once to show the loading line, and again after the API
        /// callback has filled the locals.
        /// </summary>
        private IEnumerator LoadRoutine()
        {
            loading = true;
            RebuildBody();
            ApiResult result = null;
            List<PrizeImage> loaded = null;
            yield return TournamentApi.ListPrizeImages((r, l) =>
            {
                result = r;
                loaded = l;
            });
            loading = false;
            images = loaded ?? new List<PrizeImage>();
            // On failure the error stays in the status line and the list is drawn empty.
            if (loaded == null)
                SetStatus(TournamentFormat.ApiErrorText(result), true);
            RebuildBody();
        }

        protected override void BuildFooter()
        {
            AddFooterButton(HexLocalization.Get("dialog.close"), Close);
        }

        protected override void BuildBody()
        {
            // Upload controls appear only when uploading is allowed; otherwise the hint says
            // whether the user must log in or the platform has no image picker.
            if (TournamentFormat.CanUploadPrizeImages())
            {
                AddTextField(HexLocalization.Get("tournament.image.name"), uploadName, 64, null)
                    .onValueChanged.AddListener(v => uploadName = v);
                var upload = AddRow("UploadRow");
                AddButton(upload, HexLocalization.Get("tournament.image.upload"), () =>
                {
                    if (!busy) PickAndUpload();
                }, true);
                AddText(HexLocalization.Get("tournament.image.upload_hint"), false, 2, 0.85f);
            }
            else
            {
                AddText(HexLocalization.Get(PlatformImagePicker.IsSupported
                    ? "tournament.image.upload_login"
                    : "tournament.image.upload_unsupported"), false, 2, 0.85f);
            }

            if (onPicked != null)
                AddText(HexLocalization.Get("tournament.image.pick_hint"), false, 1, 1f);
            // The early return comes after the upload controls, so uploading stays possible while
            // the list loads.
            if (loading)
            {
                AddText(HexLocalization.Get("tournament.loading"), false, 1, 1f);
                return;
            }
            foreach (var image in images)
            {
                // Per-iteration copy for the row lambdas below.
                var captured = image;
                // The row being renamed is replaced by the editor from BuildRenameRow.
                if (renamingId == image.id)
                {
                    BuildRenameRow(captured);
                    continue;
                }
                string detail = HexLocalization.Get(image.owned ? "tournament.image.own"
                        : "tournament.image.builtin");
                if (image.in_use) detail += " · " + HexLocalization.Get("tournament.image.in_use");
                // Delete needs an owned image that is not in use and library mode; rename needs
                // only ownership, so it is offered in picker mode too.
                bool canDelete = image.owned && !image.in_use && onPicked == null;
                bool canRename = image.owned;
                // The list row has one action slot, and rename takes it when allowed, with delete
                // as the fallback. For example, an owned image in use gets only rename, and an
                // owned unused image in library mode gets rename here plus the extra delete button
                // added below.
                var row = AddListRow(
                    image.name,
                    detail,
                    onPicked != null ? () => Pick(captured) : (Action)null,
                    image.image_url ?? "",
                    image.code,
                    canRename
                        ? HexLocalization.Get("tournament.image.rename")
                        : (canDelete ? HexLocalization.Get("tournament.image.delete") : null),
                    canRename
                        ? () =>
                        {
                            renamingId = captured.id;
                            renameDraft = captured.name ?? "";
                            RebuildBody();
                        }
                        : (canDelete
                            ? (Action)(() => Run(DeleteRoutine(captured)))
                            : null));
                // Only when both actions apply does delete get its own button next to rename.
                if (canRename && canDelete)
                {
                    AddRowActionButton(
                        row, CompetitionMailboxOverlayLayout.RowHeight(metrics),
                        HexLocalization.Get("tournament.image.delete"),
                        () => Run(DeleteRoutine(captured)));
                }
            }
        }

        /// <summary>
        /// Draws the name field bound to renameDraft, the image preview and the save and cancel
        /// buttons; cancel leaves rename mode without any API call.
        /// </summary>
        private void BuildRenameRow(PrizeImage image)
        {
            AddTextField(HexLocalization.Get("tournament.image.name"), renameDraft, 64, null)
                .onValueChanged.AddListener(v => renameDraft = v);
            var row = AddRow("RenameRow_" + image.id);
            AddPrizeImage(
                row,
                image.image_url ?? "",
                image.code,
                CompetitionMailboxOverlayLayout.PrizeIconSize(metrics));
            AddButton(row, HexLocalization.Get("tournament.image.save_name"), () =>
            {
                if (!busy) Run(RenameRoutine(image));
            }, true);
            AddButton(row, HexLocalization.Get("tournament.image.rename_cancel"), () =>
            {
                renamingId = null;
                renameDraft = "";
                RebuildBody();
            }, true);
        }

        /// <summary>
        /// The callback is taken and cleared before Close, so it runs at most once and only after
        /// the dialog has closed.
        /// </summary>
        private void Pick(PrizeImage image)
        {
            var picked = onPicked;
            onPicked = null;
            Close();
            picked?.Invoke(image);
        }

        /// <summary>
        /// busy is raised before the platform picker opens. A null byte array with a null error is
        /// treated as a silent cancel; too_large and other errors show a message. On success busy
        /// stays set until UploadRoutine finishes.
        /// </summary>
        private void PickAndUpload()
        {
            busy = true;
            PlatformImagePicker.Pick((bytes, error) =>
            {
                if (bytes == null)
                {
                    busy = false;
                    if (error == "too_large")
                        SetStatus(HexLocalization.Get("tournament.image.too_large"), true);
                    else if (error != null)
                        SetStatus(HexLocalization.Get("tournament.error.generic"), true);
                    return;
                }
                Run(UploadRoutine(bytes));
            });
        }

        private IEnumerator UploadRoutine(byte[] bytes)
        {
            SetStatus(HexLocalization.Get("tournament.image.uploading"), false);
            ApiResult result = null;
            PrizeImage uploaded = null;
            // A blank or whitespace-only name falls back to the localized default name.
            string name = string.IsNullOrWhiteSpace(uploadName)
                ? HexLocalization.Get("tournament.image.default_name")
                : uploadName;
            yield return TournamentApi.UploadPrizeImage(name, bytes, (r, img) =>
            {
                result = r;
                uploaded = img;
            });
            // busy is cleared whether the upload succeeded or not.
            busy = false;
            if (uploaded == null)
            {
                SetStatus(TournamentFormat.ApiErrorText(result), true);
                yield break;
            }
            uploadName = "";
            SetStatus(HexLocalization.Get("tournament.image.uploaded"), false);
            // In picker mode the new image is chosen at once and the dialog closes without
            // reloading.
            if (onPicked != null)
            {
                Pick(uploaded);
                yield break;
            }
            yield return LoadRoutine();
        }

        private IEnumerator RenameRoutine(PrizeImage image)
        {
            // An empty draft is rejected before busy is raised, so the user can correct it and
            // save again.
            if (string.IsNullOrWhiteSpace(renameDraft))
            {
                SetStatus(HexLocalization.Get("tournament.image.name_required"), true);
                yield break;
            }
            busy = true;
            SetStatus(HexLocalization.Get("tournament.image.renaming"), false);
            ApiResult result = null;
            PrizeImage updated = null;
            yield return TournamentApi.RenamePrizeImage(image.id, renameDraft,
                (r, img) =>
                {
                    result = r;
                    updated = img;
                });
            busy = false;
            if (updated == null)
            {
                SetStatus(TournamentFormat.ApiErrorText(result), true);
                yield break;
            }
            renamingId = null;
            renameDraft = "";
            SetStatus(HexLocalization.Get("tournament.image.renamed"), false);
            // The caller is told about the new name before the list reloads.
            onRenamed?.Invoke(updated);
            yield return LoadRoutine();
        }

        private IEnumerator DeleteRoutine(PrizeImage image)
        {
            ApiResult result = null;
            yield return TournamentApi.DeletePrizeImage(image.id, r => result = r);
            // A missing result counts as failure, like an unsuccessful one.
            if (result == null || !result.Success)
            {
                SetStatus(TournamentFormat.ApiErrorText(result), true);
                yield break;
            }
            // If the deleted image was the one being renamed, rename mode is left so no editor row
            // points at a gone id.
            if (renamingId == image.id)
            {
                renamingId = null;
                renameDraft = "";
            }
            yield return LoadRoutine();
        }
    }
}
