// The start: plays the engine's, Zenject's and the game's part around the sound module. The
// engine stand-in prints each play as "time clip at position volume pitch loop group".
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Belvovan.Audio;
using Belvovan.Audio.Runtime;
using UnityEngine;
using UnityEngine.Audio;
using Zenject;
using Category = Belvovan.Audio.JHSoundCue.SoundCategory;

JHSoundCue Cue(Category category, float seconds, params string[] clips) {
	JHSoundCue cue = ScriptableObject.CreateInstance<JHSoundCue>();
	cue.Category = category;
	cue.SpatialBlend = 1f;
	cue.PitchOffsetRange = new Vector2(-0.1f, 0.1f);
	cue.Clips = clips.Select(name => AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false)).ToList();
	return cue;
}
// Steps 0.25 s frames until the given time has passed, so Run(0.25f) is one frame and Run(3f) is
// twelve.
void Run(float seconds) { for (float end = Engine.time + seconds; Engine.time < end;) { Engine.Frame(0.25f); } }
void Say(string text) { Console.WriteLine($"{Engine.time:0.00}s {text}"); }

new GameObject("Camera").AddComponent<AudioListener>();
AudioMixer mixer = new AudioMixer { name = "Mixer" };
// One group is made per category and named after it, so each category has a group of its own name.
mixer.Groups.AddRange(Enum.GetNames<Category>().Select(name => new AudioMixerGroup { name = name }));
JHSoundManager manager = new GameObject("SoundManager").AddComponent<JHSoundManager>();
Say($"reinitialize before Initialize: {manager.ShouldBeReinitialized}");
manager.Initialize(mixer);
Say($"reinitialize after: {manager.ShouldBeReinitialized}; SFX group: {manager.GetMixerGroup(Category.SFX).name}; 0.5 is {JHSoundManager.LinearVolumeToDecibels(0.5f):0.0} dB");

JHSoundCue steps = Cue(Category.SFX, 0.5f, "step1", "step2", "step3");
JHSoundCue click = Cue(Category.Ui, 0.25f, "click");
JHSoundCue engine = Cue(Category.AmbientWorld, 2f, "engine");
engine.Loop = true;
JHSoundCue bell = Cue(Category.AMBIENT, 1f, "bell");
bell.DelayTime = 0.5f;

Say("steps at a position, at half volume, then all of steps, click and bell:");
manager.Play(steps, new Vector3(3f, 0f, 4f), 0.5f);
JHSoundManager.AudioEmitter[] all = manager.PlayAll(new[] { steps, click, bell });
Run(0.25f);
// The check comes 0.25 s in, before the bell's 0.5 s delay has run out.
Say($"bell's emitter allocated during its delay: {manager.IsEmitterAllocated(all[2])}");
Run(0.75f);

GameObject car = new GameObject("Car");
JHSoundManager.AudioEmitter carSound = manager.Play(engine, car.transform);
car.transform.position = new Vector3(10f, 0f, 0f);
Run(1f);
Say($"the car moved; its looped engine is at {carSound.Source.transform.position}, allocated: {manager.IsEmitterAllocated(carSound)}");

GameObject door = new GameObject("Door");
door.transform.position = new Vector3(0f, 0f, 5f);
JHSoundCuePlayer player = door.AddComponent<JHSoundCuePlayer>();
// The fields are non-public, so they are set by reflection; a name that matches no field gives a
// null FieldInfo, and SetValue then throws.
foreach ((string field, object value) in new (string, object)[] { ("TargetSoundCue", Cue(Category.BuildingPrefabs, 0.5f, "creak")), ("RetriggerAfterEnd", true), ("RetriggerDelayRange", new Vector2(0.5f, 1f)) }) {
	typeof(JHSoundCuePlayer).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(player, value);
}
DiContainer container = new DiContainer();
container.BindInstance(manager);
// Injection has to come before the next frame, because that frame calls the player's Start.
container.Inject(player);
Say("a door plays its cue at Start and retriggers it:");
Run(3f);

Say("the door and the car are destroyed; the car's source is made again and released:");
UnityEngine.Object.Destroy(door);
UnityEngine.Object.Destroy(car);
Run(0.25f);
Say($"the car's emitter has a source: {carSound.HasSource}, allocated: {manager.IsEmitterAllocated(carSound)}");

Say("100 steps fill the pool (not printed); a click steals the step furthest from the listener:");
TextWriter output = Console.Out;
// Each play prints through Console, so output goes to TextWriter.Null while the pool fills and is
// restored afterwards.
Console.SetOut(TextWriter.Null);
JHSoundManager.AudioEmitter furthest = null;
// The listener stands at the origin, so the last step, at (99, 0, 0), is the furthest; furthest
// keeps it.
for (int i = 0; i < 100; i++) { furthest = manager.Play(steps, new Vector3(i, 0f, 0f)); }
Console.SetOut(output);
// Subscribing after the loop means only that step's stop is reported.
furthest.EventForceStopped += emitter => Say($"the step at {emitter.Source.transform.position} is stopped");
JHSoundManager.AudioEmitter clickSound = manager.Play(click, Vector3.zero);
manager.ForceReleaseAllEmitters();
Say($"all released; the click's emitter allocated: {manager.IsEmitterAllocated(clickSound)}, at {clickSound.Source.transform.position}");
