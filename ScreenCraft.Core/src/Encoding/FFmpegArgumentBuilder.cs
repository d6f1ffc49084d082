using System.Text;
using ScreenCraft.Core.Models;

namespace ScreenCraft.Core.Encoding;

public static class FFmpegArgumentBuilder
{
    /// <summary>
    /// Arguments for the live encode. Input 0 is the raw BGRA video pipe, then the mic pipe, then
    /// the system pipe, each only when present; this is the order FFmpegRecorder creates them in.
    /// </summary>
    public static string BuildLive(RecordingOptions options, int width, int height, PipeSet pipes,
        string encoder, string outputPath, bool losslessIntermediate)
    {
        // -nostats keeps the periodic progress line out of the stderr tail used for errors.
        var args = new StringBuilder("-hide_banner -nostats -y");
        args.Append($" -f rawvideo -pix_fmt bgra -s {width}x{height} -framerate {options.Output.FrameRate}");
        args.Append($" -i {Quote(PipePath(pipes.Video))}");
        foreach (string? pipe in (string?[])[pipes.Mic, pipes.System])
        {
            if (pipe is not null)
            {
                // A larger queue keeps the audio writer from blocking while ffmpeg is busy with a
                // video frame.
                args.Append($" -f s16le -ar {AudioOptions.SampleRate} -ac {AudioOptions.Channels} -thread_queue_size 1024");
                args.Append($" -i {Quote(PipePath(pipe))}");
            }
        }

        args.Append(options.Audio.Mode switch
        {
            AudioMixMode.Mixed =>
                " -filter_complex \"[1:a][2:a]amix=inputs=2:duration=longest[aout]\" -map 0:v -map \"[aout]\"",
            AudioMixMode.SeparateTracks => " -map 0:v -map 1:a -map 2:a",
            AudioMixMode.MicOnly or AudioMixMode.SystemOnly => " -map 0:v -map 1:a",
            _ => " -map 0:v",
        });

        if (losslessIntermediate)
        {
            // FFV1 keeps the straight alpha for the WebM; level 3 lets it encode slices on several
            // threads, which full-screen frames need to keep up in real time.
            args.Append(" -c:v ffv1 -level 3 -pix_fmt bgra");
        }
        else
        {
            args.Append(' ').Append(VideoCodec(encoder, options.Output.Quality));
        }
        if (options.Audio.Mode != AudioMixMode.None)
        {
            // PCM in the intermediate has no encoder delay. AAC's priming would shift the video
            // start in the MKV, and the flattened MP4 would open on a frame of bare background.
            args.Append(losslessIntermediate ? " -c:a pcm_s16le" : $" -c:a aac -b:a {options.Audio.Bitrate}");
        }
        if (!losslessIntermediate)
        {
            args.Append(" -movflags +faststart");
        }
        args.Append(' ').Append(Quote(outputPath));
        return args.ToString();
    }

    /// <summary>Flag encoder H.264 pada kualitas yang sama, dipakai live maupun pasca-proses.</summary>
    internal static string VideoCodec(string encoder, int quality) => encoder switch
    {
        // Without -b:v 0 NVENC caps the CQ encode at its default 2 Mbit/s target.
        "h264_nvenc" => $"-c:v h264_nvenc -preset p4 -rc vbr -cq {quality} -b:v 0 -pix_fmt yuv420p",
        "h264_qsv" => $"-c:v h264_qsv -global_quality {quality} -pix_fmt yuv420p",
        "h264_amf" => $"-c:v h264_amf -rc cqp -qp_i {quality} -qp_p {quality} -pix_fmt yuv420p",
        _ => $"-c:v libx264 -preset veryfast -crf {quality} -pix_fmt yuv420p",
    };

    /// <summary>Paths never contain quotes on Windows, so wrapping them is enough.</summary>
    internal static string Quote(string path) => "\"" + path + "\"";

    private static string PipePath(string name) => @"\\.\pipe\" + name;
}
