[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("TheLastJump.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Start")]
