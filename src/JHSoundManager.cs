/*
 * Keeps a fixed pool of AudioSource objects under a hidden root that survives scene loads, and
 * plays sound cues on them at a world position, attached to a transform, or with no particular
 * position. Initialize must run first: it creates the pool, maps each cue category to a mixer
 * group found by the enum name, and picks up a listener. Each Play overload allocates an emitter,
 * places its source, and hands it to StartSource, which applies the cue and plays at once or after
 * a delay. Update, on focused frames, repairs destroyed sources, stops finished one-shots and
 * returns idle emitters to the pool. The category map, allocation flags and coroutine host are
 * static and shared by every instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
namespace Belvovan.Audio {
	public class JHSoundManager : SerializedMonoBehaviour {
		/// <summary>
		/// Fixed pool size; once no emitter is free, allocation steals one instead of growing the
		/// pool.
		/// </summary>
		private const int MaxEmitterCount = 100;
		private AudioMixer Mixer;
		private Transform EmitterParent;
		private AudioEmitter[] EmitterPool;
		private AudioListener ActiveListener;
		private static Dictionary<JHSoundCue.SoundCategory, AudioMixerGroup> MixerGroups;
		private static Dictionary<AudioEmitter, bool> EmitterAllocationStatus;
		private static MonoBehaviour DelayCoroutineHost;
		/// <summary>
		/// True before Initialize has run or after the hidden pool root has been destroyed.
		/// </summary>
		public bool ShouldBeReinitialized => EmitterParent == null;
		#region Misc
		#region Init
		public void Initialize(AudioMixer mixer) {
			Mixer = mixer;
			EmitterAllocationStatus = new Dictionary<AudioEmitter, bool>();
			MixerGroups = new Dictionary<JHSoundCue.SoundCategory, AudioMixerGroup>();
			SetupEmitters();
			SetupMixerGroups();
			SetAudioListener(FindObjectOfType<AudioListener>());
		}
		public void SetAudioListener(AudioListener listener) { ActiveListener = listener; }
		public void Update() {
			// While unfocused, no sources are recreated, stopped or released, so emitters stay
			// allocated until focus returns.
			if (!Application.isFocused) { return; }
			foreach (AudioEmitter emitter in EmitterPool) {
				// A source parented to a transform is destroyed along with it; a fresh one is
				// created under the pool root so the slot stays usable.
				if (!emitter.HasSource) { emitter.Source = CreateAudioSource(); }
				// Force-stopping a finished non-looping emitter is how EventForceStopped reports
				// the end of a one-shot; ForceStop clears the handlers, so repeating this on later
				// frames notifies no one again.
				if (!emitter.IsPlaying && !emitter.IsLooped) {
					emitter.ForceStop();
				}
				// Frees an allocated emitter that is poolable and neither playing nor waiting on a
				// delayed start; ReleaseEmitter ignores unallocated ones.
				if (IsEmitterFreeForRelease(emitter)) { ReleaseEmitter(emitter); }
			}
		}
		private void SetupMixerGroups() {
			Type enumType = typeof(JHSoundCue.SoundCategory);
			Array categories = Enum.GetValues(enumType);
			foreach (JHSoundCue.SoundCategory category in categories) {
				string name = Enum.GetName(enumType, category);
				// The enum name is used as the group path and the first result wins; a category
				// with no match gets no entry, and GetMixerGroup then returns null for it.
				AudioMixerGroup[] foundGroups = Mixer.FindMatchingGroups(name);
				if (foundGroups.Length == 0) { Debug.LogError("Could not find mixer group with name: " + name); }
				else { MixerGroups[category] = foundGroups[0]; }
			}
		}
		public AudioMixerGroup GetMixerGroup(JHSoundCue.SoundCategory category) {
			return MixerGroups.TryGetValue(category, out var group) ? group : default;
		}
		#endregion
		#region Emitter
		/// <summary>
		/// Returns an allocated emitter to the pool and resets its source to pool defaults: under
		/// the pool root, enabled, active, at the origin, logarithmic rolloff, max distance 500.
		/// </summary>
		public void ReleaseEmitter(AudioEmitter emitter) {
			if (!IsEmitterAllocated(emitter)) { return; }
			var source = emitter.Source;
			emitter.IsPoolable = true;
			if (emitter.IsPlaying) { emitter.ForceStop(); }
			// The slot is freed before the source checks, so an emitter whose source was destroyed
			// still becomes allocatable.
			EmitterAllocationStatus[emitter] = false;
			if (source == null) { return; }
			if (source.transform.parent != EmitterParent) { source.transform.parent = EmitterParent; }
			if (!source.enabled) { source.enabled = true; }
			if (!source.gameObject.activeSelf) { source.gameObject.SetActive(true); }
			source.transform.position = Vector3.zero;
			source.rolloffMode = AudioRolloffMode.Logarithmic;
			source.maxDistance = 500f;
		}
		#endregion
		#region Privates
		private void SetupEmitters() {
			// The root is hidden, unsaved and kept across scene loads; setting its tag requires a
			// SoundSystem tag defined in the project.
			EmitterParent = new GameObject("SoundSystem").transform;
			var parentGameObject = EmitterParent.gameObject;
			parentGameObject.tag = "SoundSystem";
			parentGameObject.hideFlags = HideFlags.HideAndDontSave;
			DontDestroyOnLoad(EmitterParent.gameObject);
			EmitterPool = new AudioEmitter[MaxEmitterCount];
			for (int i = 0; i < MaxEmitterCount; i++) {
				AudioEmitter emitter = new AudioEmitter{
					IsPoolable = true,
					Source = CreateAudioSource()
				};
				EmitterAllocationStatus[emitter] = false;
				EmitterPool[i] = emitter;
			}
		}
		private AudioSource CreateAudioSource() {
			GameObject emitterObject = new GameObject("SoundEmitter");
			emitterObject.hideFlags = HideFlags.HideAndDontSave;
			emitterObject.transform.parent = EmitterParent;
			return emitterObject.AddComponent<AudioSource>();
		}
		#region Emitter
		private bool IsEmitterFreeForRelease(AudioEmitter emitter) => emitter.IsPoolable && !emitter.IsPlaying;
		/// <summary>
		/// Emitters missing from the dictionary count as unallocated.
		/// </summary>
		public bool IsEmitterAllocated(AudioEmitter e) => EmitterAllocationStatus.TryGetValue(e, out bool allocationStatus) && allocationStatus;
		/// <summary>
		/// Hands out the first unallocated idle emitter; if none exist, it steals the non-looping
		/// emitter furthest from the listener, whatever its allocation state, and force-stops it so
		/// its previous owner is notified.
		/// </summary>
		public AudioEmitter AllocateEmitter() {
			foreach (var emitter in EmitterPool) {
				if (IsEmitterAllocated(emitter)) { continue; }
				if (!IsEmitterFreeForRelease(emitter)) { continue; }
				EmitterAllocationStatus[emitter] = true;
				return emitter;
			}
			float furthestDistance = float.MinValue;
			// Without a listener, distances are measured from the world origin.
			Vector3 listenerPos = ActiveListener == null ? Vector3.zero : ActiveListener.transform.position;
			AudioEmitter furthestEmitter = null;
			foreach (AudioEmitter emitter in EmitterPool) {
				if (emitter.IsLooped || !emitter.IsPoolable) { continue; }
				float distance = 0f;
				// Non-spatial sources count as distance 0, so any spatial source further away
				// wins; with spatial sources 10 and 40 units from the listener plus a 2D one, the
				// one at 40 is taken.
				if (emitter.Source.spatialBlend > float.Epsilon) {
					distance = (listenerPos - emitter.Source.transform.position).magnitude;
				}
				// Starting from float.MinValue, the first eligible emitter always qualifies, so
				// the result is null only when every emitter loops or is not poolable.
				if (distance > furthestDistance) {
					furthestDistance = distance;
					furthestEmitter = emitter;
				}
			}
			if (furthestEmitter == null) {
				// This fallback can cut off a looping sound.
				furthestEmitter = EmitterPool[UnityEngine.Random.Range(0, EmitterPool.Length)];
				Debug.LogError("Forced to choose random emitter from pool!");
			}
			if (furthestEmitter != null) {
				furthestEmitter.ForceStop();
				EmitterAllocationStatus[furthestEmitter] = true;
				return furthestEmitter;
			}
			Debug.LogWarning("Audio emitter allocation failed!"); return null;
		}
		#endregion
		#endregion
		#endregion
		#region Playback
		#region Offscreen
		/// <summary>
		/// The cue is checked before delegating, since the positional overload allocates an emitter
		/// before it looks at the cue.
		/// </summary>
		public AudioEmitter Play(JHSoundCue cue) {
			if (cue == null) {
				Debug.LogWarningFormat("Trying to play a null sound cue!");
				return default;
			}
			return Play(cue, Vector3.zero);
		}
		public AudioEmitter Play(AudioEmitter emitter, JHSoundCue cue) {
			if (cue == null) {
				Debug.LogWarningFormat("Trying to play a null sound cue!");
				return default;
			}
			return Play(emitter, cue, Vector3.zero);
		}
		/// <summary>
		/// Returns null for a null array; otherwise each entry matches the cue at the same index
		/// and is null where playback did not start.
		/// </summary>
		public AudioEmitter[] PlayAll(JHSoundCue[] cues) {
			if (cues == null) { return default; }
			AudioEmitter[] result = new AudioEmitter[cues.Length];
			for (int i = 0; i < cues.Length; ++i) {
				result[i] = Play(cues[i], Vector3.zero);
			}
			return result;
		}
		#endregion
		#region Position
		public AudioEmitter Play(JHSoundCue cue, Vector3 position, float volumeMultiplier = 1f) {
			var emitter = AllocateEmitter();
			if (emitter == null) { return default; }
			return Play(emitter, cue, position, volumeMultiplier);
		}
		public AudioEmitter Play(AudioEmitter emitter, JHSoundCue cue, Vector3 position, float volumeMultiplier = 1f) {
			if (cue == null) {
				Debug.LogWarningFormat("Trying to play a null sound cue on position {0}!", position);
				return default;
			}
			if (emitter == null) {
				Debug.LogWarningFormat("Trying to play a cue attached to position {0} with a null emitter!", position);
				return default;
			}
			if (emitter.Source == null) {
				Debug.LogWarningFormat("Trying to play a cue attached to position {0} with an emitter that has a null source!", position);
				return default;
			}
			emitter.Cue = cue;
			// A stolen emitter may still follow the transform it last played on.
			emitter.Source.transform.parent = EmitterParent;
			emitter.Source.transform.position = position;
			StartEmitter(emitter, volumeMultiplier);
			return emitter;
		}
		#endregion
		#region Transform
		public AudioEmitter Play(JHSoundCue cue, Transform transform, float volumeMultiplier = 1f) {
			var emitter = AllocateEmitter();
			if (emitter == null) { return default; }
			return Play(emitter, cue, transform, volumeMultiplier);
		}
		/// <summary>
		/// A zero local position under the given transform makes the sound follow it; if that
		/// transform is destroyed, the source goes with it and Update replaces it.
		/// </summary>
		public AudioEmitter Play(AudioEmitter emitter, JHSoundCue cue, Transform transform, float volumeMultiplier = 1f) {
			if (cue == null) {
				Debug.LogWarningFormat("Trying to play a null sound cue attached to transform {0}!", transform.name);
				return default;
			}
			if (emitter == null) {
				Debug.LogWarningFormat("Trying to play a cue attached to transform {0} with a null emitter!", transform.name);
				return default;
			}
			if (emitter.Source == null) {
				Debug.LogWarningFormat("Trying to play a cue attached to transform {0} with an emitter that has null source!", transform.name);
				return default;
			}
			emitter.Cue = cue;
			emitter.Source.transform.parent = transform;
			emitter.Source.transform.localPosition = Vector3.zero;
			StartEmitter(emitter, volumeMultiplier);
			return emitter;
		}
		#endregion
		#region Private
		private void StartEmitter(AudioEmitter e, float volumeMultiplier) {
			// Counts as playing until the delayed start, so Update does not release it meanwhile.
			e.IsScheduledForPlaying = e.Cue.DelayTime > 0f;
			StartSource(e.Source, e.Cue, volumeMultiplier, e);
		}
		/// <summary>
		/// Stops and frees every allocated emitter, looping ones included.
		/// </summary>
		public void ForceReleaseAllEmitters() {
			foreach (AudioEmitter emitter in EmitterPool) {
				ReleaseEmitter(emitter);
			}
		}
		/// <summary>
		/// Configures any AudioSource from a cue and starts it; the emitter is only needed so a
		/// delayed start can clear its scheduled flag.
		/// </summary>
		public static void StartSource(AudioSource source, JHSoundCue cue, float volumeMultiplier, AudioEmitter emitter = null) {
			source.clip = cue.GetRandomClip();
			// For example, an offset range of (-0.2, 0.1) gives a pitch between 0.8 and 1.1.
			source.pitch = 1f + UnityEngine.Random.Range(cue.PitchOffsetRange.x, cue.PitchOffsetRange.y);
			// Cue volume 0.8 with a multiplier of 0.5 plays at 0.4.
			source.volume = cue.Volume * volumeMultiplier;
			source.spatialBlend = cue.SpatialBlend;
			source.dopplerLevel = 0.1f;
			source.loop = cue.Loop;
			// Before Initialize the map is null and the source keeps its current output group.
			if (MixerGroups != null) {
				source.outputAudioMixerGroup = MixerGroups[cue.Category];
			}
			if (cue.DelayTime > 0f) {
				// The host is created once, on first need, and persists across scenes, so a
				// delayed start does not depend on any caller staying alive.
				if (DelayCoroutineHost == null) {
					GameObject hostObject = new GameObject("SoundDelayCoroutineHost");
					DontDestroyOnLoad(hostObject);
					DelayCoroutineHost = hostObject.AddComponent<JHCoroutineHost>();
				}
				DelayCoroutineHost.StartCoroutine(PlayAudioSourceWithDelay(source, cue.DelayTime, emitter));
			}
			else {
				source.Play();
			}
		}
		private static IEnumerator PlayAudioSourceWithDelay(AudioSource source, float delayTime, AudioEmitter emitter) {
			yield return new WaitForSeconds(delayTime);
			// The flag is cleared just before Play, handing the playing state over to the source
			// itself.
			if (emitter != null) { emitter.IsScheduledForPlaying = false; }
			source.Play();
		}
		#endregion
		#region Misc
		/// <summary>
		/// Converts a linear volume into decibels. 
		/// </summary>
		/// <param name="linear">Linear volume input</param>
		/// <returns>Decibel value representing the input</returns>
		public static float LinearVolumeToDecibels(float linear) => linear > 0 ? Mathf.Log10(linear) * 20f : -144f;
		#endregion
		#endregion
		/// <summary>
		/// Pool slot wrapping one AudioSource; the manager sets its cue and flags, and only code in
		/// this assembly can construct one.
		/// </summary>
		public class AudioEmitter {
			public AudioSource Source;
			public JHSoundCue Cue;
			public bool IsPoolable;
			public bool IsScheduledForPlaying;
			/// <summary>
			/// SafeIsUnityNull also treats a destroyed source as missing.
			/// </summary>
			public bool HasSource => !Source.SafeIsUnityNull();
			public bool IsPlaying => HasSource && (Source.isPlaying || IsScheduledForPlaying);
			public bool IsLooped => Source?.loop == true;
			public event Action<AudioEmitter> EventForceStopped;
			internal AudioEmitter() { }
			/// <summary>
			/// Stops the source if present, notifies subscribers and then drops them all, so each
			/// subscription fires at most once and owners must subscribe again to the next emitter
			/// they receive.
			/// </summary>
			public void ForceStop() {
				if (HasSource) {
					Source.Stop();
				}
				EventForceStopped?.Invoke(this);
				EventForceStopped = null;
			}
		}
	}
}
