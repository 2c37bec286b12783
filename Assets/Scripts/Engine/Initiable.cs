/// <summary>Something that can be reset to its initial state.</summary>
public interface Initiable
{
    /// <summary>
    /// Restores the initial state; what that state is lies with the implementer.
    /// </summary>
    void Init();
}
