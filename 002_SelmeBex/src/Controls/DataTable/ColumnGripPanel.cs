/*
 * Swaps a column grip's cursor between the inherited hand cursor and a closed-hand cursor during a
 * grab, and loads the closed-hand cursor once into a static cache shared by every instance.
 */
using Microsoft.UI.Input;

namespace SelmeBex.Controls.DataTable;

/// <summary>Column-resize handle that uses the Windows close-hand cursor (105).</summary>
public sealed class ColumnGripPanel : HandCursorPanel
{
    private const string CursorModule = "ieframe.dll";
    private const uint ClosedHandCursorId = 105;
    private static Microsoft.UI.Input.InputCursor? _closedHand;

    public void SetGrabbing(bool grabbing)
    {
        ProtectedCursor = Cursor(grabbing);
    }

    public static InputCursor Cursor(bool grabbing)
    {
        if (!grabbing) return HandCursor;
        return _closedHand ??= Load(ClosedHandCursorId, InputSystemCursorShape.SizeAll);
    }

    private static InputCursor Load(uint resourceId, InputSystemCursorShape fallback)
    {
        // If loading from the module fails for any reason, the SizeAll system cursor is returned
        // and cached in its place.
        try { return InputDesktopResourceCursor.CreateFromModule(CursorModule, resourceId); }
        catch { return InputSystemCursor.Create(fallback); }
    }
}
