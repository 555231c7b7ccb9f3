// Sample plugin: /plugin sample-sum 1 2 3 prints "sum=6 count=3". An argument that is not a whole
// number throws, which the runtime treats as a fault and quarantines the plugin.
var numbers = args.Select(long.Parse).ToList();
Console.WriteLine($"sum={numbers.Sum()} count={numbers.Count}");
