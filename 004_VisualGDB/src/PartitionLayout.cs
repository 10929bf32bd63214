/// <summary>
/// Where the partition table of an ESP-IDF project comes from (the sdkconfig's
/// PARTITION_TABLE_SINGLE_APP, PARTITION_TABLE_TWO_OTA or PARTITION_TABLE_CUSTOM).
/// </summary>
public enum PartitionLayout
{
	/// <summary>
	/// The SDK's built-in table with one application.
	/// </summary>
	SingleApp,

	/// <summary>
	/// The SDK's built-in table with a factory application and two OTA slots.
	/// </summary>
	TwoOta,

	/// <summary>
	/// A CSV file of the project.
	/// </summary>
	Custom,
}
