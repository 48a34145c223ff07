/*
 * Stores local settings as indented JSON under the local application data folder. Load reads the
 * file and repairs missing values, and Save writes it while ignoring errors. Properties absent
 * from an older file keep their initializer defaults, because the deserializer builds the object
 * through the parameterless constructor.
 */
using System;
using System.IO;
using System.Text.Json;
using PoomsaeIVR.Device;

namespace PoomsaeIVR;

/// <summary>本机设置，存为 settings.json。</summary>
public sealed class AppSettings
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PoomsaeIVR");
    private static readonly string FilePath = Path.Combine(Folder, "settings.json");

    public static string DataPath => Folder;

    public string Camera1Ip { get; set; } = "192.168.1.101";
    public string Camera2Ip { get; set; } = "192.168.1.102";

    public string OutputDir { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "PoomsaeIVR");

    public CaptureParameters Capture { get; set; } = new CaptureParameters();

    public int ResolutionIndex { get; set; }
    public int ShutterDenominator { get; set; } = 250;
    public float Brightness { get; set; } = 1f;

    public int ReplaySpanSeconds { get; set; } = 30;
    public int ReplayWindowSeconds { get; set; } = 5;
    public bool ReplayCacheAuto { get; set; } = true;
    public int ReplayCacheMb { get; set; } = 2048;

    public bool RetentionEnabled { get; set; } = true;
    public int RetentionMinutes { get; set; } = 60;
    public int MinFreeGb { get; set; } = 20;
    public bool KeepMarkedSessions { get; set; } = true;
    public DateTime? RetentionSinceUtc { get; set; }

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                var settings = JsonSerializer.Deserialize<AppSettings>(json);
                if (settings != null)
                {
                    // A blank output folder is replaced with the default Videos subfolder.
                    if (string.IsNullOrWhiteSpace(settings.OutputDir))
                        settings.OutputDir = new AppSettings().OutputDir;
                    settings.Capture ??= new CaptureParameters();

                    // 旧设置文件里还没有清理开关：从现在起算
                    if (!HasRetentionChoice(json))
                    {
                        settings.RetentionSinceUtc = DateTime.UtcNow;
                        settings.Save();
                    }
                    return settings;
                }
            }
        }
        catch (Exception) { }

        var fresh = new AppSettings { RetentionSinceUtc = DateTime.UtcNow };
        // Defaults are written only where no file is; one that could not be read stays as it is.
        if (!File.Exists(FilePath)) fresh.Save();
        return fresh;
    }

    private static bool HasRetentionChoice(string json)
    {
        using var document = JsonDocument.Parse(json);
        // Only checks that the key exists, so an explicit false still counts as a choice.
        return document.RootElement.TryGetProperty("RetentionEnabled", out _);
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception) { }
    }
}
