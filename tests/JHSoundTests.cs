using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Belvovan.Audio.Runtime;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;
using Zenject;
using Category = Belvovan.Audio.JHSoundCue.SoundCategory;
using Emitter = Belvovan.Audio.JHSoundManager.AudioEmitter;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace Belvovan.Audio.Tests {
	/// <summary>
	/// The manager, its mixer and listener as the game sets them up; frames are run by the engine
	/// stand-in, whose objects and time are shared, so the tests run one after another.
	/// </summary>
	public class JHSoundTests : IDisposable {
		private readonly GameObject Camera = new GameObject("Camera");
		private readonly AudioMixer Mixer = new AudioMixer();
		private readonly JHSoundManager Manager = new GameObject("SoundManager").AddComponent<JHSoundManager>();
		public JHSoundTests() {
			Camera.AddComponent<AudioListener>();
			Mixer.Groups.AddRange(Enum.GetNames<Category>().Select(name => new AudioMixerGroup { name = name }));
		}
		public void Dispose() {
			UnityEngine.Object.Destroy(Camera);
			UnityEngine.Object.Destroy(Manager.gameObject);
			Application.isFocused = true;
		}
		private static JHSoundCue Cue(float seconds = 1f, int clips = 1) {
			JHSoundCue cue = ScriptableObject.CreateInstance<JHSoundCue>();
			// At 1000 samples a second the clip's length equals the seconds given: 0.25 gives 250
			// samples and a 0.25 s clip.
			cue.Clips = Enumerable.Range(0, clips).Select(i => AudioClip.Create("clip" + i, (int)(seconds * 1000), 1, 1000, false)).ToList();
			return cue;
		}
		/// <summary>
		/// Console.Out is restored in finally, so a failing action does not leave later tests
		/// printing into a discarded writer.
		/// </summary>
		private static string Logged(Action action) {
			TextWriter output = Console.Out;
			StringWriter log = new StringWriter();
			Console.SetOut(log);
			try { action(); } finally { Console.SetOut(output); }
			return log.ToString();
		}
		[Fact]
		public void GetRandomClipFollowsTheClipCount() {
			// A cue with no clips gives null, one clip always gives that clip, two clips give both
			// over 50 draws, and three never give the same clip twice in a row.
			Assert.Null(Cue(clips: 0).GetRandomClip());
			JHSoundCue one = Cue(), two = Cue(clips: 2), three = Cue(clips: 3);
			Assert.Same(one.Clips[0], one.GetRandomClip());
			Assert.Equal(2, Enumerable.Range(0, 50).Select(i => two.GetRandomClip()).Distinct().Count());
			AudioClip[] picks = Enumerable.Range(0, 50).Select(i => three.GetRandomClip()).ToArray();
			Assert.All(picks.Zip(picks.Skip(1)), pair => Assert.NotSame(pair.First, pair.Second));
		}
		[Fact]
		public void InitializeBuildsTheHiddenPoolAndRoutesEachCategory() {
			// A manager that has not been initialized reports that it needs to be.
			Assert.True(Manager.ShouldBeReinitialized);
			// Removing the Ui group makes Initialize warn about it and leaves that category
			// without a group, while every other category still finds the group of its own name.
			Mixer.Groups.RemoveAll(group => group.name == "Ui");
			Assert.Contains("Could not find mixer group with name: Ui", Logged(() => Manager.Initialize(Mixer)));
			Assert.False(Manager.ShouldBeReinitialized);
			Assert.Null(Manager.GetMixerGroup(Category.Ui));
			Assert.All(Enum.GetValues<Category>().Where(category => category != Category.Ui), category => Assert.Equal(category.ToString(), Manager.GetMixerGroup(category).name));
			// The 100 allocations play nothing, so if the pool held fewer than 100 sources one
			// would be reused and the distinct count below would fail.
			AudioSource[] sources = Enumerable.Range(0, 100).Select(i => Manager.AllocateEmitter().Source).ToArray();
			GameObject soundSystem = sources[0].transform.parent.gameObject;
			Assert.Equal(("SoundSystem", HideFlags.HideAndDontSave), (soundSystem.tag, soundSystem.hideFlags));
			Assert.Equal(100, sources.Distinct().Count());
			Assert.All(sources, source => Assert.Same(soundSystem.transform, source.transform.parent));
			// Destroying the hidden parent of the pool makes the manager ask for reinitialization
			// again.
			UnityEngine.Object.Destroy(soundSystem);
			Assert.True(Manager.ShouldBeReinitialized);
		}
		[Fact]
		public void PlaySetsTheSourceFromTheCue() {
			Manager.Initialize(Mixer);
			JHSoundCue cue = Cue();
			(cue.Category, cue.Volume, cue.PitchOffsetRange, cue.SpatialBlend, cue.Loop) = (Category.SFX, 0.5f, new Vector2(0.1f, 0.2f), 0.7f, true);
			Emitter emitter = Manager.Play(cue, new Vector3(1f, 2f, 3f), 0.5f);
			AudioSource source = emitter.Source;
			// The expected volume 0.25 is the cue's 0.5 times the play's 0.5.
			Assert.Equal((new Vector3(1f, 2f, 3f), cue.Clips[0], 0.25f, 0.7f, true, 0.1f, Manager.GetMixerGroup(Category.SFX), true), (source.transform.position, source.clip, source.volume, source.spatialBlend, source.loop, source.dopplerLevel, source.outputAudioMixerGroup, source.isPlaying));
			// The pitch is 1 plus an offset drawn from the cue's range of 0.1 to 0.2.
			Assert.InRange(source.pitch, 1.1f, 1.2f);
			// Played on an emitter without a position, the source is placed at the origin.
			Assert.Equal(Vector3.zero, Manager.Play(emitter, cue).Source.transform.position);
			// Appending the first emitter and subtracting one checks that the two new emitters
			// differ from each other and from the first, whose looped cue still plays.
			Assert.Equal(2, Manager.PlayAll(new[] { cue, cue }).Append(emitter).Distinct().Count() - 1);
		}
		[Fact]
		public void PlayWarnsAndGivesNullWithoutCueEmitterOrSource() {
			Manager.Initialize(Mixer);
			Emitter withoutSource = Manager.AllocateEmitter();
			// Clearing the source reaches the path where the emitter has nothing to play on.
			withoutSource.Source = null;
			string log = Logged(() => Assert.All(new[] { Manager.Play((JHSoundCue)null), Manager.Play(null, Cue(), Vector3.zero), Manager.Play(withoutSource, Cue(), Vector3.zero) }, Assert.Null));
			// Splitting on the marker counts the warnings, so each of the three calls must warn
			// once.
			Assert.Equal(3, log.Split("Warning:").Length - 1);
		}
		[Fact]
		public void PlayOnATransformFollowsItUntilReleased() {
			Manager.Initialize(Mixer);
			GameObject car = new GameObject("Car");
			// The source follows the car; once released, it no longer moves with the car and is
			// back at the origin.
			Emitter emitter = Manager.Play(Cue(), car.transform);
			car.transform.position = new Vector3(5f, 0f, 0f);
			Assert.Equal(new Vector3(5f, 0f, 0f), emitter.Source.transform.position);
			Manager.ReleaseEmitter(emitter);
			car.transform.position = new Vector3(9f, 0f, 0f);
			Assert.Equal(Vector3.zero, emitter.Source.transform.position);
		}
		[Fact]
		public void DelayedCueKeepsItsEmitterUntilItHasPlayed() {
			Manager.Initialize(Mixer);
			JHSoundCue bell = Cue();
			bell.DelayTime = 0.5f;
			// The bell waits 0.5 s: it is silent after the first 0.25 s frame and playing after
			// the second.
			Emitter emitter = Manager.Play(bell);
			Engine.Frame(0.25f);
			Assert.False(emitter.Source.isPlaying);
			// A play during the delay must get another emitter, because the bell's emitter is
			// still allocated.
			Assert.NotSame(emitter, Manager.Play(Cue(0.25f)));
			Engine.Frame(0.25f);
			Assert.True(emitter.Source.isPlaying);
			// The 1 s clip has ended after this frame, so the emitter is released.
			Engine.Frame(1f);
			Assert.False(Manager.IsEmitterAllocated(emitter));
		}
		[Fact]
		public void UpdateReleasesFinishedOneShotsWhileFocused() {
			Manager.Initialize(Mixer);
			JHSoundCue loop = Cue(0.25f);
			loop.Loop = true;
			GameObject car = new GameObject("Car");
			Emitter oneShot = Manager.Play(Cue(0.25f)), looped = Manager.Play(loop), onCar = Manager.Play(Cue(), car.transform);
			int stops = 0;
			oneShot.EventForceStopped += emitter => stops++;
			UnityEngine.Object.Destroy(car);
			// While unfocused, Update releases neither the finished one-shot nor the emitter of
			// the destroyed car.
			Application.isFocused = false;
			Engine.Frame(0.5f);
			Assert.Equal((0, true, true), (stops, Manager.IsEmitterAllocated(oneShot), Manager.IsEmitterAllocated(onCar)));
			Application.isFocused = true;
			Engine.Frame(0.25f);
			Engine.Frame(0.25f);
			// After focus returns, the finished one-shot is released and reports one forced stop,
			// the looped one stays allocated, and the car's emitter is released.
			Assert.Equal((1, false, true, false), (stops, Manager.IsEmitterAllocated(oneShot), Manager.IsEmitterAllocated(looped), Manager.IsEmitterAllocated(onCar)));
			Assert.True(onCar.Source != null);
		}
		[Fact]
		public void AllocateStealsTheFurthestOneShotFromTheListener() {
			// The listener is at x = 100, so of the spatial steps at x = 0 to 98 the one at 0 is
			// furthest, at a distance of 100.
			Camera.transform.position = new Vector3(100f, 0f, 0f);
			Manager.Initialize(Mixer);
			JHSoundCue spatial = Cue();
			spatial.SpatialBlend = 1f;
			Emitter[] emitters = Enumerable.Range(0, 99).Select(i => Manager.Play(spatial, new Vector3(i, 0f, 0f))).ToArray();
			// This hundredth play fills the pool; its cue keeps the default spatial blend, and
			// although it is 600 away it is not the emitter expected to be taken.
			Manager.Play(Cue(), new Vector3(-500f, 0f, 0f));
			bool told = false;
			emitters[0].EventForceStopped += emitter => told = true;
			Assert.Same(emitters[0], Manager.AllocateEmitter());
			Assert.True(told && !emitters[0].Source.isPlaying);
		}
		[Fact]
		public void AllocateTakesARandomEmitterWhenAllAreLooped() {
			Manager.Initialize(Mixer);
			JHSoundCue loop = Cue();
			loop.Loop = true;
			Emitter[] emitters = Enumerable.Range(0, 100).Select(i => Manager.Play(loop)).ToArray();
			Emitter stolen = null;
			// With every emitter looped there is no finished or distant one-shot to take, so an
			// error is printed and a random emitter is stopped and given back.
			Assert.Contains("Error: Forced to choose random emitter from pool!", Logged(() => stolen = Manager.AllocateEmitter()));
			Assert.Contains(stolen, emitters);
			Assert.False(stolen.Source.isPlaying);
		}
		[Fact]
		public void ReleaseResetsTheSourceUnderTheSoundSystemOnce() {
			Manager.Initialize(Mixer);
			GameObject car = new GameObject("Car");
			car.transform.position = new Vector3(5f, 0f, 0f);
			Emitter emitter = Manager.Play(Cue(), car.transform), other = Manager.Play(Cue());
			AudioSource source = emitter.Source;
			// The source is disabled, deactivated and given other rolloff settings so the release
			// can be seen to restore them.
			source.enabled = false;
			source.gameObject.SetActive(false);
			(source.rolloffMode, source.maxDistance) = (AudioRolloffMode.Linear, 10f);
			int stops = 0;
			emitter.EventForceStopped += stopped => stops++;
			Manager.ReleaseEmitter(emitter);
			// Releasing twice must fire the stop event only once.
			Manager.ReleaseEmitter(emitter);
			// After release the source sits under the same parent as the other pool sources, at
			// the origin, enabled and active, with Logarithmic rolloff and a maximum distance of
			// 500.
			Assert.Equal((1, false, other.Source.transform.parent, Vector3.zero, true, true, AudioRolloffMode.Logarithmic, 500f), (stops, source.isPlaying, source.transform.parent, source.transform.position, source.enabled, source.gameObject.activeSelf, source.rolloffMode, source.maxDistance));
			Manager.ForceReleaseAllEmitters();
			Assert.False(Manager.IsEmitterAllocated(other) || other.Source.isPlaying);
		}
		[Fact]
		public void LinearVolumeToDecibels() {
			// 0.1 gives 20 × log10(0.1) = -20 dB.
			Assert.Equal(-20f, JHSoundManager.LinearVolumeToDecibels(0.1f), 0.001f);
			// Silence gives a floor of -144 dB instead of negative infinity.
			Assert.Equal(-144f, JHSoundManager.LinearVolumeToDecibels(0f));
		}
		[Fact]
		public void CuePlayerPlaysAtStartAndRetriggersAfterTheEnd() {
			Manager.Initialize(Mixer);
			GameObject door = new GameObject("Door");
			JHSoundCuePlayer player = door.AddComponent<JHSoundCuePlayer>();
			// The fields are non-public, so they are set by reflection; a fixed 0.5 to 0.5 delay
			// range makes the retrigger time exact.
			foreach ((string field, object value) in new (string, object)[] { ("TargetSoundCue", Cue(0.25f)), ("RetriggerAfterEnd", true), ("RetriggerDelayRange", new Vector2(0.5f, 0.5f)) }) {
				typeof(JHSoundCuePlayer).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(player, value);
			}
			DiContainer container = new DiContainer();
			container.BindInstance(Manager);
			// The manager must be injected before the first frame, since that frame calls the
			// player's Start.
			container.Inject(player);
			// The private ActiveEmitter is read again at each call, in case the player swaps
			// emitters.
			AudioSource Source() => ((Emitter)typeof(JHSoundCuePlayer).GetField("ActiveEmitter", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(player)).Source;
			// The clip plays from the first frame for 0.25 s, so it has ended by the second frame;
			// 0.5 s later, at the fourth frame, it plays again.
			Engine.Frame(0.25f);
			Assert.True(Source().isPlaying && Source().transform.parent == door.transform);
			Engine.Frame(0.25f);
			Engine.Frame(0.25f);
			Assert.False(Source().isPlaying);
			Engine.Frame(0.25f);
			Assert.True(Source().isPlaying);
			// Destroyed while its emitter is allocated, the player is no longer called back.
			UnityEngine.Object.Destroy(door);
			// The test passes only if this frame runs without an exception.
			Engine.Frame(0.25f);
		}
	}
}
