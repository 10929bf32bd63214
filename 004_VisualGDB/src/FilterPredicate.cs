/// <summary>
/// Delegate that gives a true or false answer for a whole array of FilterItem values.
/// </summary>
public delegate bool FilterPredicate(FilterItem[] items);
