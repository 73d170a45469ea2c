namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class CollectionExtensions
    {
        /// <summary>Removes each of the items from the list (the first equal element for each).</summary>
        public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
        {
            foreach (var item in items.ToArray())
                list.Remove(item);
        }
    }
}
