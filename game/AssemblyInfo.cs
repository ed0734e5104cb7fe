[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("TheLastJump.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Start")]
// The engine stand-in holds no Netcode component types; FieldPlayer only names the namespace.
namespace Unity.Netcode.Components { }
