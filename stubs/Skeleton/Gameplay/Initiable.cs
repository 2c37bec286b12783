// SKELETON (issue 9): compiles the callers; real behaviour pending.

/// <summary>Something that can be reset to its initial state.</summary>
public interface Initiable
{
    void Init();
}
