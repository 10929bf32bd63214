/// <summary>
/// A disposable object whose IDisposable Lifetime can be read and replaced.
/// </summary>
public interface ILifetimeHandle : System.IDisposable
{
  System.IDisposable Lifetime { get; set; }
}
