/// <summary>
/// Host owned by an editor that refreshes and hands out disposable subscriptions to targets.
/// </summary>
internal interface ISubscriptionHost
{
    EditorHost Owner { get; }
    void Refresh();
    System.IDisposable Subscribe(object target, bool enable);
}
