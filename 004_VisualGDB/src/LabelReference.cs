/// <summary>
/// A named place in code written by an InstructionWriter; it points into the writer's shard once
/// the writer places it.
/// </summary>
public class LabelReference : CodeReference
{
	public readonly string Name;

	public LabelReference(string name)
		: base(null, 0)
	{
		Name = name;
	}

	public bool IsPlaced
	{
		get { return BaseShard != null; }
	}

	public override string ToString()
	{
		return IsPlaced ? string.Format("{0} ({1})", Name, base.ToString()) : Name;
	}
}
