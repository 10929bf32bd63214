/// <summary>
/// Report column identifiers, numbered consecutively from Name at 0 through Mode at 17.
/// </summary>
internal enum ReportColumn
{
	Name = 0,
	Offset = 1,
	Size = 2,
	Flags = 3,
	Status = 4,
	Index = 5,
	Queue = 6,
	Length = 7,
	Count = 8,
	Entry = 9,
	Key = 10,
	Result = 11,
	Address = 12,
	Format = 13,
	Node = 14,
	Path = 15,
	Group = 16,
	Mode = 17,
}
