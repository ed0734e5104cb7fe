[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("TheLastJump.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Start")]
// The engine stand-in holds no Netcode component types; MovementState.cs only names the namespace.
namespace Unity.Netcode.Components { }
