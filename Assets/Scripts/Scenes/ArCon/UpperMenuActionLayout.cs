/*
 * Computes normalized horizontal anchor ranges for the top-right action slots. Each slot is a
 * fixed fraction of screen width, and slots step leftward from the right edge by width plus gap.
 * The named slots are computed once, when the class initializes.
 */
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon {
  /// <summary>Geteilte horizontale Anker (x min/max) für die Aktionen oben rechts.</summary>
  public static class UpperMenuActionLayout {
    public const float ActionWidthFraction = 0.06f;
    public const float ActionGapFraction = 0.025f;

    /// <param name="indexFromRight">0 = am rechten oberen Bildschirmrand.</param>
    public static Vector2 SlotFromRight(int indexFromRight) {
      float step = ActionWidthFraction + ActionGapFraction;
      // For example, index 2 gives step 0.085 and xmax 0.83, so the slot spans 0.77 to 0.83.
      float xmax = 1f - indexFromRight * step;
      return new Vector2(xmax - ActionWidthFraction, xmax);
    }

    public static readonly Vector2 MenuSlot = SlotFromRight(0);
    public static readonly Vector2 GameManagerSlot = SlotFromRight(1);
    public static readonly Vector2 SettingsSlot = SlotFromRight(2);
    public static readonly Vector2 LoginSlot = SlotFromRight(3);
    public static readonly Vector2 MailboxSlot = SlotFromRight(4);
  }
}
