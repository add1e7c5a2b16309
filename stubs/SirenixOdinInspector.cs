// Stand-in for Odin Inspector (Sirenix.OdinInspector, Sirenix.Utilities): the serialized base
// classes only derive, as nothing here is serialized.
using UnityEngine;
namespace Sirenix.OdinInspector {
	public class SerializedMonoBehaviour : MonoBehaviour { }
	public class SerializedScriptableObject : ScriptableObject { }
}
namespace Sirenix.Utilities {
	public static class UnityExtensions {
		/// <summary>
		/// True for null and for a destroyed Unity object.
		/// </summary>
		public static bool SafeIsUnityNull(this Object obj) => obj == null;
	}
}
