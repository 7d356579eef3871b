namespace XC2.Core;

// SCAFFOLD: replaced by the real implementation (issue 5).
public sealed class GameAudio
{
    public GameAudio(string romfsDir, string mediaCacheDir) => throw new NotImplementedException();
    public (byte[] Data, string Mime)? GetBgmOgg(string id) => throw new NotImplementedException();
    public (byte[] Data, string Mime)? GetSfxWav(string id) => throw new NotImplementedException();
    public BgmTrackInfo[] ListBgmTracks() => throw new NotImplementedException();
    public void WarmupAsync(string id) => throw new NotImplementedException();
}
