/*
 * Exports clips from camera 1 of the shared recorded session through ClipExporter and checks the
 * output by running ffprobe and ffmpeg as child processes, so both tools must be on the path. One
 * test exports a range that starts at a key frame and checks the frame count and that the file
 * decodes cleanly; the other checks the two refusals.
 */
using System.Diagnostics;
using PoomsaeIVR.Export;
using PoomsaeIVR.Replay;

namespace PoomsaeIVR.Tests;

/// <summary>Clip export (ClipExporter) from a recorded session, checked with Debian's ffprobe and ffmpeg.</summary>
[Collection("session")]
public class ExportTests(SessionFixture session)
{
    [Fact]
    public void Export_FromAKeyFrame_WritesAnMp4ThatPlaysByItself()
    {
        using var track = new ReplayTrack(Path.Combine(session.Directory, "cam1.h264"), Path.Combine(session.Directory, "cam1.idx"), "机位 1");
        // The range starts at the key frame before frame 65 so the clip can decode on its own; it
        // is expected to hold 71 frames.
        var ranges = track.FrameRanges(track.KeyFrameBefore(65), 130);
        Assert.Equal(71, ranges.Count);
        var output = Path.Combine(TestMedia.TempFolder(), "clip.mp4");
        var messages = new List<string>();
        // Log is a static hook, so assigning it here catches the exporter's messages, one of which
        // must name the output path.
        ClipExporter.Log = messages.Add;

        Assert.Equal(output, ClipExporter.Export(track.DataPath, ranges, TestMedia.Width, TestMedia.Height, track.FrameRate, output));

        // ffprobe counts the frames it actually reads, so 71 confirms that every selected frame
        // reached the file.
        Assert.Equal($"h264|{TestMedia.Width}|{TestMedia.Height}|71",
            Run("ffprobe", $"-v error -count_frames -select_streams v:0 -show_entries stream=codec_name,width,height,nb_read_frames -of csv=p=0:s=| \"{output}\"").Trim());
        // With -v error and a null output, ffmpeg prints nothing unless decoding fails.
        Assert.Equal(string.Empty, Run("ffmpeg", $"-v error -i \"{output}\" -f null -"));
        Assert.Contains(messages, message => message.Contains(output));
    }

    [Fact]
    public void Export_RefusesAnEmptyRangeAndOneWithoutParameterSets()
    {
        using var track = new ReplayTrack(Path.Combine(session.Directory, "cam1.h264"), Path.Combine(session.Directory, "cam1.idx"), "机位 1");
        var output = Path.Combine(TestMedia.TempFolder(), "clip.mp4");
        var empty = Assert.Throws<InvalidOperationException>(() =>
            ClipExporter.Export(track.DataPath, [], TestMedia.Width, TestMedia.Height, 30, output));
        Assert.Equal("所选片段为空", empty.Message);
        var noSets = Assert.Throws<InvalidOperationException>(() =>
            ClipExporter.Export(track.DataPath, track.FrameRanges(31, 40), TestMedia.Width, TestMedia.Height, 30, output));
        Assert.Equal("片段起始帧缺少 SPS/PPS，无法独立播放", noSets.Message);
    }

    /// <summary>Standard output and error of a finished command.</summary>
    private static string Run(string file, string arguments)
    {
        var info = new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(info)!;
        // Standard error is read asynchronously while standard output is drained, so a full error
        // pipe cannot stall the child before it exits.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output + error.Result;
    }
}
