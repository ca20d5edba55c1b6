/*
 * Turns a position into a bitmap and either puts it on the clipboard or writes it to a PNG file.
 * Both paths pass a FEN and a flipped flag to PositionImageRenderer.Rendre and report the outcome
 * as a toast. The clipboard path also serves the position editor's image request, with the
 * editor's own FEN and orientation.
 */
using System;
using System.Globalization;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Dallenex.Windows.Services;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Views;

public partial class GameWindow
{
    /// <summary>
    /// An async void method: any failure while rendering or writing to the clipboard becomes an
    /// error toast with the exception message appended.
    /// </summary>
    private async void CopierImageDePosition(string fen, bool retourne)
    {
        try
        {
            // The bitmap is disposed when the try block ends, after the clipboard write has been
            // awaited.
            using var bitmap = PositionImageRenderer.Rendre(fen, retourne);
            var presse = TopLevel.GetTopLevel(this)?.Clipboard;
            // If there is no top-level window or clipboard, the method returns silently, with no
            // toast.
            if (presse is null) return;
            await presse.SetBitmapAsync(bitmap);
            Trace($"image copiée · FEN = {fen}");
            ToastCenter.Success(Loc.T("Fenetre.ImageCopieePressePapier"));
        }
        catch (Exception ex)
        {
            ToastCenter.Error(Loc.T("Fenetre.CopieImageImpossible") + ex.Message);
        }
    }

    private void CopierPositionEnImage()
    {
        // Uses the session's current FEN and board orientation, so the image matches what is
        // shown; without a session, nothing happens.
        if (_session is { } session) CopierImageDePosition(session.CurrentFen, session.BoardFlipped);
    }

    private async void EnregistrerPositionEnImage()
    {
        // The session is captured before the picker is awaited, so the image comes from the
        // session that existed when the command was given.
        var session = _session;
        if (session is null) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Chrome.EnregistrerPositionImage").TrimEnd('…'),
            SuggestedFileName = "position-" + DateTime.Now.ToString("yyyy-MM-dd",
                CultureInfo.InvariantCulture) + ".png",
            DefaultExtension = "png",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("Image PNG") { Patterns = new[] { "*.png" } },
            },
        });
        if (file is null) return;
        try
        {
            using var bitmap = PositionImageRenderer.Rendre(session.CurrentFen, session.BoardFlipped);
            // File.Create overwrites an existing file at the chosen local path. Bitmap.Save writes
            // the image as PNG.
            using var stream = File.Create(file.Path.LocalPath);
            bitmap.Save(stream);
            ToastCenter.Success(Loc.T("Fenetre.ImageEnregistree") + file.Name);
        }
        catch (Exception ex)
        {
            ToastCenter.Error(Loc.T("Fenetre.CopieImageImpossible") + ex.Message);
        }
    }
}
