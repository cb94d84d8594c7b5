/*
 * Floating, draggable music-player window that leaves the game unpaused and passes input around it
 * through. On each GUI pass, the current event goes first to the controller's shortcut capture,
 * then to transport shortcuts, then to the toggle shortcut, which closes the window. Only an event
 * none of these consume reaches the panel and close button.
 */
using UnityEngine;
using Verse;

namespace OrbitalMusic;

public sealed class MusicControlWindow : Window
{
    public MusicControlWindow()
    {
        doCloseX = false;
        draggable = true;
        forcePause = false;
        absorbInputAroundWindow = false;
        preventCameraMotion = false;
        // Accept and Cancel keys do not close the window, so only the X button and the toggle
        // shortcut do.
        closeOnAccept = false;
        closeOnCancel = false;
    }

    /// <summary>
    /// The mini-player setting picks a compact 420x180 or full 820x800 size when the window opens.
    /// </summary>
    public override Vector2 InitialSize => OrbitalMusicMod.Settings.MiniPlayerEnabled
        ? new Vector2(420f, 180f)
        : new Vector2(820f, 800f);

    public override void DoWindowContents(Rect inRect)
    {
        Event currentEvent = Event.current;
        if (OrbitalMusicController.TryCaptureShortcut(currentEvent))
        {
            currentEvent.Use();
            return;
        }

        if (OrbitalMusicController.TryHandleTransportShortcut(currentEvent))
        {
            currentEvent.Use();
            return;
        }

        if (OrbitalMusicController.IsToggleShortcutEvent(currentEvent))
        {
            OrbitalMusicController.RegisterWindowShortcutEvent();
            // Keyboard focus is cleared before removal so no control keeps input.
            GUI.FocusControl(null);
            GUIUtility.keyboardControl = 0;
            Find.WindowStack.TryRemove(this);
            currentEvent.Use();
            return;
        }

        // Inside this window the mini-player setting picks the compact layout as well as the size.
        OrbitalMusicPanel.Draw(inRect, inGameWindow: true);
        DrawCloseButton(inRect);
    }

    private void DrawCloseButton(Rect inRect)
    {
        // The square's right edge sits 2 pixels inside the right border: xMax - 30 + 28.
        Rect iconRect = new(inRect.xMax - 30f, inRect.y + 2f, 28f, 28f);
        // Font, anchor and color are shared GUI state, so they are saved here and restored after
        // the X label.
        GameFont previousFont = Text.Font;
        TextAnchor previousAnchor = Text.Anchor;
        Color previousColor = GUI.color;

        if (Mouse.IsOver(iconRect))
        {
            Widgets.DrawHighlight(iconRect);
        }

        TooltipHandler.TipRegion(iconRect, OrbitalMusicText.TipClose);
        if (Widgets.ButtonInvisible(iconRect))
        {
            Find.WindowStack.TryRemove(this);
        }

        Text.Font = GameFont.Medium;
        Text.Anchor = TextAnchor.MiddleCenter;
        GUI.color = Color.white;
        Widgets.Label(iconRect, "X");

        Text.Font = previousFont;
        Text.Anchor = previousAnchor;
        GUI.color = previousColor;
    }
}
