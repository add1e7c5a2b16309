// Stand-in for the Unity engine (UnityEngine, UnityEngine.Audio): no sound is made and no scene
// loads. It keeps objects with Unity's null, runs frames with Engine.Frame and prints each play.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine {
	public class Object {
		internal static readonly List<Object> Live = new List<Object>();
		internal bool Destroyed;
		public string name;
		public HideFlags hideFlags;
		public Object() { Live.Add(this); }
		public static bool operator ==(Object a, Object b) => (a is null || a.Destroyed) ? (b is null || b.Destroyed) : ReferenceEquals(a, b);
		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object other) => ReferenceEquals(this, other);
		public override int GetHashCode() => base.GetHashCode();
		/// <summary>
		/// At once, not at the end of the frame; a GameObject takes its components and its
		/// children's GameObjects with it, and a MonoBehaviour gets OnDestroy.
		/// </summary>
		public static void Destroy(Object obj) {
			if (obj is null || obj.Destroyed) { return; }
			if (obj is MonoBehaviour behaviour) { Engine.Call(behaviour, "OnDestroy"); }
			if (obj is GameObject gameObject) {
				foreach (GameObject child in Live.OfType<GameObject>().Where(o => ReferenceEquals(o.transform.parent, gameObject.transform)).ToList()) { Destroy(child); }
				foreach (Component component in gameObject.Components) { Destroy(component); }
			}
			obj.Destroyed = true;
			Live.Remove(obj);
		}
		public static T FindObjectOfType<T>() where T : Object => Live.OfType<T>().FirstOrDefault();
		/// <summary>
		/// Does nothing here; in Unity the object is kept through scene loads.
		/// </summary>
		public static void DontDestroyOnLoad(Object target) { }
	}
	public enum HideFlags { HideAndDontSave }
	public sealed class GameObject : Object {
		internal readonly List<Component> Components = new List<Component>();
		/// <summary>
		/// Any string is accepted here, while Unity throws for a tag that is not defined in the
		/// project.
		/// </summary>
		public string tag = "Untagged";
		public bool activeSelf { get; private set; } = true;
		public Transform transform { get; }
		public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
		/// <summary>
		/// Only the flag changes here; in Unity an inactive GameObject's components stop getting
		/// Update and its renderers and sources stop.
		/// </summary>
		public void SetActive(bool value) { activeSelf = value; }
		public T AddComponent<T>() where T : Component, new() {
			T component = new T { gameObject = this, name = name };
			Components.Add(component);
			return component;
		}
	}
	public class Component : Object {
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
	}
	/// <summary>
	/// Position only: the world position is the parent's plus the local one.
	/// </summary>
	public sealed class Transform : Component {
		private Transform parentTransform;
		public Vector3 localPosition;
		public Transform parent {
			get => parentTransform;
			set { Vector3 world = position; parentTransform = value; position = world; }
		}
		public Vector3 position {
			get => parentTransform == null ? localPosition : parentTransform.position + localPosition;
			set => localPosition = parentTransform == null ? value : value - parentTransform.position;
		}
	}
	public class Behaviour : Component {
		public bool enabled = true;
	}
	public sealed class Coroutine {
		internal IEnumerator Routine;
		internal MonoBehaviour Owner;
		internal float WakeTime;
	}
	public class MonoBehaviour : Behaviour {
		internal bool Started;
		public Coroutine StartCoroutine(IEnumerator routine) {
			if (Destroyed) { throw new MissingReferenceException("The " + GetType().Name + " on " + name + " has been destroyed."); }
			var coroutine = new Coroutine { Routine = routine, Owner = this };
			Engine.Step(coroutine);
			return coroutine;
		}
		public void StopCoroutine(Coroutine coroutine) { Engine.Coroutines.Remove(coroutine); }
	}
	public class ScriptableObject : Object {
		public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
	}
	public class MissingReferenceException : Exception {
		public MissingReferenceException(string message) : base(message) { }
	}
	public sealed class WaitForSeconds {
		internal readonly float Seconds;
		public WaitForSeconds(float seconds) { Seconds = seconds; }
	}
	/// <summary>
	/// The engine's frame loop, which the host drives.
	/// </summary>
	public static class Engine {
		public static float time;
		internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
		/// <summary>
		/// Advances the time by the step, calls Start once and then Update on each live
		/// MonoBehaviour, and resumes the coroutines whose wait is over.
		/// </summary>
		public static void Frame(float step) {
			time += step;
			// Start and Update run here even for disabled behaviours and inactive GameObjects,
			// which Unity skips.
			foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToList()) {
				if (behaviour == null) { continue; }
				if (!behaviour.Started) { behaviour.Started = true; Call(behaviour, "Start"); }
				Call(behaviour, "Update");
			}
			foreach (Coroutine coroutine in Coroutines.ToList()) {
				if (coroutine.Owner == null) { Coroutines.Remove(coroutine); }
				else if (coroutine.WakeTime <= time && Coroutines.Remove(coroutine)) { Step(coroutine); }
			}
		}
		internal static void Step(Coroutine coroutine) {
			Coroutines.Add(coroutine);
			if (!coroutine.Routine.MoveNext()) { Coroutines.Remove(coroutine); return; }
			coroutine.WakeTime = time + (coroutine.Routine.Current is WaitForSeconds wait ? wait.Seconds : 0f);
		}
		internal static void Call(MonoBehaviour behaviour, string method) {
			behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
		}
	}
	public sealed class AudioClip : Object {
		public float length { get; private set; }
		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) {
			return new AudioClip { name = name, length = (float)lengthSamples / frequency };
		}
	}
	public enum AudioRolloffMode { Logarithmic, Linear }
	public sealed class AudioListener : Behaviour { }
	public sealed class AudioSource : Behaviour {
		private float startTime = float.NaN;
		public AudioClip clip;
		public float volume = 1f;
		public float pitch = 1f;
		public float spatialBlend;
		public float dopplerLevel = 1f;
		public bool loop;
		public float maxDistance = 500f;
		public AudioRolloffMode rolloffMode;
		public Audio.AudioMixerGroup outputAudioMixerGroup;
		/// <summary>
		/// From Play until the clip's length has passed or Stop; always while looped.
		/// </summary>
		public bool isPlaying => clip != null && (loop ? startTime <= Engine.time : Engine.time < startTime + clip.length);
		public void Play() {
			startTime = Engine.time;
			Console.WriteLine($"{Engine.time:0.00}s {clip?.name ?? "nothing"} at {transform.position} volume {volume:0.00} pitch {pitch:0.00} loop {loop} group {outputAudioMixerGroup?.name}");
		}
		public void Stop() { startTime = float.NaN; }
	}
	[Serializable]
	public struct Vector2 {
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
	}
	[Serializable]
	public struct Vector3 {
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public static Vector3 zero => new Vector3(0f, 0f, 0f);
		public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
	}
	public static class Random {
		private static readonly System.Random Source = new System.Random();
		/// <summary>
		/// The maximum is excluded.
		/// </summary>
		public static int Range(int min, int max) => Source.Next(min, max);
		/// <summary>
		/// Both ends are included.
		/// </summary>
		public static float Range(float min, float max) => min + Source.Next(0, (1 << 24) + 1) / (float)(1 << 24) * (max - min);
	}
	public static class Mathf {
		public static float Log10(float f) => (float)Math.Log10(f);
	}
	public static class Debug {
		public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
		public static void LogWarningFormat(string format, params object[] args) { LogWarning(string.Format(format, args)); }
		public static void LogError(object message) { Console.WriteLine("Error: " + message); }
	}
	public static class Application {
		/// <summary>
		/// A settable field here, while Unity's is a read-only property that follows the player
		/// window's focus.
		/// </summary>
		public static bool isFocused = true;
	}
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SerializeField : Attribute { }
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class RangeAttribute : Attribute {
		public RangeAttribute(float min, float max) { }
	}
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class CreateAssetMenuAttribute : Attribute {
		public string fileName;
		public string menuName;
	}
}
namespace UnityEngine.Audio {
	public sealed class AudioMixerGroup : Object { }
	public sealed class AudioMixer : Object {
		public readonly List<AudioMixerGroup> Groups = new List<AudioMixerGroup>();
		/// <summary>
		/// Only a group whose name equals the argument is found here, while Unity matches by path
		/// and can return several groups.
		/// </summary>
		public AudioMixerGroup[] FindMatchingGroups(string subPath) => Groups.Where(group => group.name == subPath).ToArray();
	}
}
