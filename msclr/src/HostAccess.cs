using System.Runtime.CompilerServices;

// The native main program reached Module1 and the interop classes directly; its stand-in
// (stubs/GarrezoHost) is given the same reach.
[assembly: InternalsVisibleTo("GarrezoHost")]
