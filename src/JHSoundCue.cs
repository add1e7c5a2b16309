/*
 * Asset describing one playable sound: its mixer category, candidate clips, pitch jitter, spatial
 * blend, looping, start delay and volume. GetRandomClip picks a clip and stores its index in a
 * field on the asset, so every caller sharing the asset shares that memory of the last pick.
 */
using System.Collections.Generic;
using UnityEngine;
using Sirenix.OdinInspector;
namespace Belvovan.Audio {
	[CreateAssetMenu(fileName = "New Sound Cue", menuName = "JH Audio/Sound Cue")]
	public class JHSoundCue : SerializedScriptableObject {
		public enum SoundCategory { Master, BuildingPrefabs, AmbientWorld, AmbientBuildings, MUSIC, Ui, SFX, AMBIENT }
		public SoundCategory Category;
		public List<AudioClip> Clips;
		/// <summary>
		/// Added to a base pitch of 1 at play time, so (-0.1, 0.1) gives pitches from 0.9 to 1.1.
		/// </summary>
		public Vector2 PitchOffsetRange;
		[Range(0f, 1f)] public float SpatialBlend;
		public bool Loop;
		public float DelayTime;
		public AudioClip GetRandomClip() {
			if (Clips.Count == 0) { return null; }
			int randomIndex = 0;
			// One clip always yields index 0 and two clips may repeat; with three or more,
			// rerolling until the index differs from the last pick prevents an immediate repeat.
			if (Clips.Count == 2) { randomIndex = Random.Range(0, Clips.Count); }
			else if (Clips.Count >= 3) {
				while (true) {
					randomIndex = Random.Range(0, Clips.Count);
					if (randomIndex != LastRandomClipIndex) { break; }
				}
			}
			LastRandomClipIndex = randomIndex;
			return Clips[randomIndex];
		}
		[Range(0f, 1f)] public float Volume = 1f;
		private int LastRandomClipIndex;
	}
}
