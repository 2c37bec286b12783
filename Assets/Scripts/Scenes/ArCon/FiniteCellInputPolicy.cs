/*
 * Decides how cell input behaves for finite number sets: whether to skip the idle auto-confirm,
 * confirm after typing, refuse to leave a cell with incomplete text, or mark a commit as an error.
 * A null set always gives false.
 */
namespace Assets.Scripts.Scenes.ArCon
{
  public static class FiniteCellInputPolicy
  {
    public static bool SkipIdleAutoConfirm(NumberSetSpec set)
    {
      return set != null && set.IsFinite;
    }

    public static bool ShouldAutoConfirmAfterTyping(NumberSetSpec set, string cellText)
    {
      return set != null && set.IsTypingComplete(cellText);
    }

    public static bool ShouldCancelIncompleteLeave(NumberSetSpec set, string cellText)
    {
      if (set == null || !set.IsFinite)
      {
        return false;
      }
      // Blank text after sanitising counts as nothing typed, so leaving is allowed; otherwise
      // leaving is cancelled only while the typing is incomplete.
      var clean = set.SanitizeTyping(cellText);
      if (string.IsNullOrEmpty(clean))
      {
        return false;
      }
      return !set.IsTypingComplete(clean);
    }

    public static bool ShouldMarkErrorOnCommit(NumberSetSpec set, string committedText)
    {
      // An empty commit is not an error; only non-empty text that TryParse rejects is.
      return set != null && set.IsFinite && !string.IsNullOrEmpty(committedText) && !set.TryParse(committedText, out _);
    }
  }
}
