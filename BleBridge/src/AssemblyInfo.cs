using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("BleBridgeExample")]
[assembly: InternalsVisibleTo("BleBridge.Tests")]
