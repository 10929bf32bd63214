public enum ItemSize : int
{
	Small = 1,
	Medium = 2,
	Large = 3,
	Huge = 5,
	Maximal = 15,
}
