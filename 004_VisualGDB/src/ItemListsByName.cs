/*
 * Defines a dictionary type mapping string keys to lists of WatchEntry items.
 */
using System.Collections.Generic;

internal class ItemListsByName : Dictionary<string, List<WatchEntry>>
{
}
