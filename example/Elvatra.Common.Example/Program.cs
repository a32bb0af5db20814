using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.Serialization;
using Elvatra.Common.Utility;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

// Utility: a bag of words and its duplicates.
var words = new[] { "pear", "apple", "pear", "plum", "apple", "pear" };
var bag = words.ToBag();
Console.WriteLine($"pear x{bag["pear"]}, {bag.Count} distinct of {bag.TotalCount}; duplicates: {string.Join(", ", words.GetDuplicates())}");

// Utility: a DataContract round trip.
var order = new Order { Id = 7, Day = new DateOnly(2024, 2, 29) };
var copy = SerializationUtility.FromString<Order>(SerializationUtility.ToString(order));
Console.WriteLine($"order {copy.Id} on {copy.Day:yyyy-MM-dd} survived the round trip");

// Utility: observable LINQ over a live collection.
var numbers = new ObservableCollection<int> { 3, 1, 2 };
var query = numbers.ObservableWhere(x => x > 1).ObservableOrderBy(x => x).ObservableSelect(x => x * 10);
numbers.Add(5);
Console.WriteLine($"live query: {string.Join(", ", query)}");

[DataContract]
class Order
{
    [DataMember] public int Id { get; set; }
    [DataMember] public DateOnly Day { get; set; }
}
