namespace Garrezo.Tests { }
