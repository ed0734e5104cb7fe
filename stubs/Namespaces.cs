// Stand-in for the engine: empty namespaces placeholder.
namespace UnityEngine { }
namespace UnityEngine.UI { }
namespace UnityEngine.UIElements { }
namespace UnityEngine.Rendering { }
namespace UnityEngine.Rendering.Universal { }
namespace UnityEngine.InputSystem { }
namespace UnityEngine.InputSystem.Controls { }
namespace UnityEngine.InputSystem.Utilities { }
namespace UnityEngine.SceneManagement { }
namespace Unity.Cinemachine { }
namespace Unity.Netcode { }
namespace Unity.Netcode.Transports.UTP { }
namespace Unity.Collections { }
