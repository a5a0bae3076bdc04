using System.Runtime.CompilerServices;

// The tests drive the gap detector and the plot series cache, which are internal.
[assembly: InternalsVisibleTo("Garrezo.Tests")]
