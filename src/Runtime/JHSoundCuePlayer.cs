/*
 * Plays one cue attached to its own transform through the injected sound manager, by default on
 * Start. With retriggering on, each force-stop of its emitter (a finished one-shot in the
 * manager's Update, or a steal) starts a coroutine that waits a random delay and plays again on a
 * newly allocated emitter.
 */
using System.Collections;
using UnityEngine;
using Zenject;
using Sirenix.OdinInspector;
namespace Belvovan.Audio.Runtime
{
	public class JHSoundCuePlayer : SerializedMonoBehaviour
	{
		[Inject] JHSoundManager SoundManager;
		[SerializeField] private JHSoundCue TargetSoundCue;
		[SerializeField] private bool RetriggerAfterEnd;
		[SerializeField] private Vector2 RetriggerDelayRange;
		[SerializeField] private bool PlayOnStart = true;
		private JHSoundManager.AudioEmitter ActiveEmitter;
		private Coroutine DelayedPlayCoroutine;
		private void Start() {
			if (this.PlayOnStart) { this.Play(); }
		}
		private void OnDestroy() {
			// Only the current emitter needs unsubscribing; earlier ones dropped their handlers
			// when they fired.
			if (this.ActiveEmitter != null) { this.ActiveEmitter.EventForceStopped -= OnEmitterForceStopped; }
		}
		private void Play() {
			// Cancels a pending retrigger so a direct call cannot be followed by a second play.
			if (DelayedPlayCoroutine != default) { this.StopCoroutine(DelayedPlayCoroutine); DelayedPlayCoroutine = default; }
			this.ActiveEmitter = this.SoundManager.Play(this.TargetSoundCue, this.transform);
			if (this.ActiveEmitter != null) {
				this.ActiveEmitter.EventForceStopped += OnEmitterForceStopped;
			}
		}
		private void OnEmitterForceStopped(JHSoundManager.AudioEmitter emitter) {
			if (this.RetriggerAfterEnd) {
				// A RetriggerDelayRange of (2, 5) waits between 2 and 5 seconds before playing
				// again.
				this.DelayedPlayCoroutine = this.StartCoroutine(this.DelayedPlay(UnityEngine.Random.Range(this.RetriggerDelayRange.x, this.RetriggerDelayRange.y)));
			}
		}
		private IEnumerator DelayedPlay(float delay) {
			yield return new WaitForSeconds(delay);
			this.Play();
			this.DelayedPlayCoroutine = default;
		}
	}
}
