// Stand-in for Plugin.SimpleAudioPlayer: one player that plays no sound but keeps what it is
// told (the file loaded, Loop, whether it is playing).
namespace Plugin.SimpleAudioPlayer;

public static class CrossSimpleAudioPlayer
{
    public static ISimpleAudioPlayer Current { get; } = new SimpleAudioPlayer();
}

public interface ISimpleAudioPlayer
{
    bool Loop { get; set; }

    bool IsPlaying { get; }

    void Load(string fileName);

    void Play();

    void Stop();
}

class SimpleAudioPlayer : ISimpleAudioPlayer
{
    string fileName;

    public bool Loop { get; set; }

    public bool IsPlaying { get; private set; }

    public void Load(string fileName)
    {
        this.fileName = fileName;
    }

    public void Play()
    {
        IsPlaying = true;
    }

    public void Stop()
    {
        IsPlaying = false;
    }
}
