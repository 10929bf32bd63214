/// <summary>
/// The partition table of an ESP-IDF project as its sdkconfig names it: the CSV file, the layout
/// it comes from and its offset in FLASH (unknown when the sdkconfig gives none).
/// </summary>
public class PartitionTableFile : IIdentifiable
{
	public string Csv;
	public PartitionLayout Layout;
	public int? Offset;

	public string UniqueID => "esp-idf://partitions";
}
