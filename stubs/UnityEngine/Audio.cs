// Stand-in for the Unity engine's audio: a source that plays a clip from a sample position, and
// mixer groups as plain objects.
namespace UnityEngine
{
  public class AudioClip : Object
  {
    public int samples { get; }

    public AudioClip(string name, int samples)
    {
      this.name = name;
      this.samples = samples;
    }
  }

  public class AudioSource : Behaviour
  {
    public AudioClip clip;
    public Audio.AudioMixerGroup outputAudioMixerGroup;
    public int timeSamples;
    public bool isPlaying { get; private set; }
    public void Play() => isPlaying = true;
    public void Stop() => isPlaying = false;
  }
}

namespace UnityEngine.Audio
{
  public class AudioMixerGroup : Object
  {
  }
}
