/// <summary>
/// Contract for any object that exposes a Destroy method.
/// </summary>
public interface Destroyable
{
    void Destroy();
}
