/// <summary>
/// Holds two values that cannot change after construction and compares pairs by value. Equals and
/// GetHashCode use the same default equality comparers for each component, so equal pairs get equal
/// hashes and can serve as dictionary keys.
/// </summary>
internal sealed class Pair<T0, T1> {
  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  private readonly T0 first;
  [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
  private readonly T1 second;
  public T0 First {
    get { return this.first; }
  }
  public T1 Second {
    get { return this.second; }
  }
  [System.Diagnostics.DebuggerHidden]
  public Pair(T0 first, T1 second) {
    this.first = first;
    this.second = second;
  }
  [System.Diagnostics.DebuggerHidden]
  public override bool Equals(object obj) {
    Pair<T0, T1> other = obj as Pair<T0, T1>;
    // Reference equality is checked first, and a null or differently typed obj gives false.
    return (this == other) || (other != null && System.Collections.Generic.EqualityComparer<T0>.Default.Equals(this.first, other.first) && System.Collections.Generic.EqualityComparer<T1>.Default.Equals(this.second, other.second));
  }
  [System.Diagnostics.DebuggerHidden]
  public override int GetHashCode() {
    // Starts from a fixed seed and multiplies the running value before adding each component's
    // hash, so swapping the two components usually changes the result.
    return (unchecked (1734168604 * -1521134295) + System.Collections.Generic.EqualityComparer<T0>.Default.GetHashCode(this.first)) * -1521134295 + System.Collections.Generic.EqualityComparer<T1>.Default.GetHashCode(this.second);
  }
  [System.Diagnostics.DebuggerHidden]
  public override string ToString() {
    string firstText = this.first != null ? this.first.ToString() : null;
    string secondText = this.second != null ? this.second.ToString() : null;
    // The labels read Extension and Count whatever the pair holds, and a null component prints as
    // empty text.
    return string.Format(null, "{{ Extension = {0}, Count = {1} }}", firstText, secondText);
  }
}
