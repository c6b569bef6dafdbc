/*
 * Tests settings persistence inside a throwaway data folder. Each test gets its service through
 * NewService, which fails unless the service's folder lies inside the temporary root, and then
 * loads, saves or plants raw JSON. Reloads use fresh service instances, so values come from disk
 * and not from the instance that saved them. The cases cover defaults, normalization on save,
 * falling back from a corrupt file to the backup and then to defaults, temp-file cleanup when a
 * save fails, schema migration and clamping.
 */
using System.Text.Json;
using ErgoWatchPro.Models;
using ErgoWatchPro.Services;

namespace ErgoWatchPro.Tests;

[Collection("AppData")]
public sealed class AppSettingsServiceTests : AppDataFolder
{
    /// <summary>
    /// The Inside check runs before the service is returned, so a folder outside Root fails the
    /// test before Load or Save can write anywhere.
    /// </summary>
    private AppSettingsService NewService()
    {
        var service = new AppSettingsService();
        Inside(service.SettingsDirectory);
        return service;
    }

    /// <summary>
    /// Writes the text as the settings file and loads it through the same service, so each call
    /// runs migration and validation on a known input. The folder is created first because a fresh
    /// service's folder need not exist yet.
    /// </summary>
    private AppSettings LoadJson(string json)
    {
        var service = NewService();
        Directory.CreateDirectory(service.SettingsDirectory);
        File.WriteAllText(service.SettingsPath, json);
        return service.Load();
    }

    [Fact]
    public void Load_WithoutFile_GivesDefaults_AndSavedValuesComeBackNormalized()
    {
        var service = NewService();
        var settings = service.Load();
        Assert.Equal(50, settings.BreakIntervalMinutes);
        Assert.Equal(20, settings.AnalysisFps);
        Assert.Equal(14, settings.SettingsSchemaVersion);

        // A padded, upper-case language and 99 fps go in, and the reload below expects "en" and
        // 30. This checks trimming, lower-casing and the upper fps clamp.
        settings.BreakIntervalMinutes = 40;
        settings.Language = " EN ";
        settings.AnalysisFps = 99;
        service.Save(settings);

        // The file itself holds the clamped value, not only what Load makes of it.
        using (var raw = JsonDocument.Parse(File.ReadAllText(service.SettingsPath)))
            Assert.Equal(30, raw.RootElement.GetProperty("AnalysisFps").GetInt32());
        var reloaded = NewService().Load();
        Assert.Equal(40, reloaded.BreakIntervalMinutes);
        Assert.Equal("en", reloaded.Language);
        Assert.Equal(30, reloaded.AnalysisFps);
    }

    [Fact]
    public void Load_CorruptMainFile_FallsBackToBackupAndRestoresIt_ThenToDefaults()
    {
        var service = NewService();
        var settings = service.Load();
        settings.BreakIntervalMinutes = 40;
        service.Save(settings);
        settings.BreakIntervalMinutes = 45;
        service.Save(settings); // the backup now holds the first save

        // Broken JSON in the main file makes Load fall back to the backup. The assertions after it
        // require both the returned value and the rewritten main file to hold 40.
        File.WriteAllText(service.SettingsPath, "{ not json");
        Assert.Equal(40, NewService().Load().BreakIntervalMinutes);
        using (var restored = JsonDocument.Parse(File.ReadAllText(service.SettingsPath)))
            Assert.Equal(40, restored.RootElement.GetProperty("BreakIntervalMinutes").GetInt32());

        File.WriteAllText(service.SettingsPath, "{ not json");
        // "[]" parses as JSON but is not a settings object. The expected 50 shows that Load
        // returns defaults once both files are unusable.
        File.WriteAllText(Path.Combine(service.SettingsDirectory, "settings.backup.json"), "[]");
        Assert.Equal(50, NewService().Load().BreakIntervalMinutes);
    }

    [Fact]
    public void Save_Failure_RemovesTempFileAndThrows()
    {
        var service = NewService();
        var settings = service.Load();
        Directory.CreateDirectory(service.SettingsPath); // the live file cannot be replaced
        // A directory at the settings path makes replacing the live file fail. Save must throw and
        // must not leave the .tmp file behind.
        Assert.ThrowsAny<Exception>(() => service.Save(settings));
        Assert.False(File.Exists(service.SettingsPath + ".tmp"));
    }

    [Fact]
    public void Load_OldSchema_MovesOnlyOldDefaults()
    {
        // By the expectations below, a schema-4 file has its old default numbers moved while the
        // user's own confidence and language stay. The features that were on come back off, and
        // Detailed becomes Pro.
        var v4 = LoadJson("""
            {"SettingsSchemaVersion":4,"Language":"es","AnalysisFps":15,"PostureSmoothingWindow":7,
             "PresenceGraceMilliseconds":1800,"MinimumBadPostureSeconds":45,"MinimumPostureConfidence":70,
             "EnableGlassesReminder":true,"EnableMiniHud":true,"UltraEcoMode":true,"HudMode":"Detailed"}
            """);
        Assert.Equal(20, v4.AnalysisFps);
        Assert.Equal(7, v4.PostureSmoothingWindow); // 7 -> 5 (schema 5) -> 7 (schema 7)
        Assert.Equal(650, v4.PresenceGraceMilliseconds);
        Assert.Equal(15, v4.MinimumBadPostureSeconds);
        Assert.Equal(70, v4.MinimumPostureConfidence); // a user's own value survives
        Assert.False(v4.EnableGlassesReminder);
        Assert.False(v4.EnableMiniHud);
        Assert.False(v4.UltraEcoMode);
        Assert.Equal("Pro", v4.HudMode);
        Assert.Equal("es", v4.Language);

        // From schema 1, even language and eye-closure monitoring are reset, unlike the schema-4
        // case where "es" survives.
        var v1 = LoadJson("""{"SettingsSchemaVersion":1,"Language":"es","AnalysisFps":10,"EnableEyeClosureMonitoring":true}""");
        Assert.Equal("auto", v1.Language);
        Assert.Equal(20, v1.AnalysisFps); // 10 -> 15 (schema 4) -> 20 (schema 7)
        Assert.False(v1.EnableEyeClosureMonitoring);

        // At the current schema 14, the same values that were rewritten above come back untouched.
        var current = LoadJson("""{"SettingsSchemaVersion":14,"AnalysisFps":15,"PostureSmoothingWindow":5,"EnableGlassesReminder":true,"EnableMiniHud":true}""");
        Assert.Equal(15, current.AnalysisFps);
        Assert.Equal(5, current.PostureSmoothingWindow);
        Assert.True(current.EnableGlassesReminder);
        Assert.True(current.EnableMiniHud);
    }

    [Fact]
    public void Load_ClampsAndValidatesValues()
    {
        // Out-of-range numbers are clamped (fps 1 to 2, grace 9000 to 2500), and a maximum
        // brightness below the minimum ends at 230. Names match case-insensitively, so dark
        // becomes Dark. Unknown names, an unparsable time, a blank voice and an unsupported
        // language fall back to the values asserted.
        var s = LoadJson("""
            {"SettingsSchemaVersion":14,"AnalysisFps":1,"PresenceGraceMilliseconds":9000,"MinimumAmbientBrightness":200,
             "MaximumAmbientBrightness":150,"ThemeName":"dark","AudioCueStyle":"Loud","MiniHudCorner":"Middle",
             "HudMode":"Huge","DetectionQualityProfile":"Max","AudioQuietHoursStart":"late","SpeechVoiceId":" ",
             "Language":"fr"}
            """);
        Assert.Equal(2, s.AnalysisFps);
        Assert.Equal(2500, s.PresenceGraceMilliseconds);
        Assert.Equal(230, s.MaximumAmbientBrightness);
        Assert.Equal("Dark", s.ThemeName);
        Assert.Equal("Soft", s.AudioCueStyle);
        Assert.Equal("BottomRight", s.MiniHudCorner);
        Assert.Equal("Compact", s.HudMode);
        Assert.Equal("Precision", s.DetectionQualityProfile);
        Assert.Equal("22:00", s.AudioQuietHoursStart);
        Assert.Equal("auto", s.SpeechVoiceId);
        Assert.Equal("auto", s.Language);

        // UltraEcoMode overrides the requested rate and profile, so 20 fps and Balanced come back
        // as 5 and Eco.
        var eco = LoadJson("""{"SettingsSchemaVersion":14,"UltraEcoMode":true,"AnalysisFps":20,"DetectionQualityProfile":"Balanced"}""");
        Assert.Equal(5, eco.AnalysisFps);
        Assert.Equal("Eco", eco.DetectionQualityProfile);
    }

    [Fact]
    public void ClearPostureCalibration_ZeroesBaselineAndTiesItToCurrentCamera()
    {
        // CameraIndex 2 differs from CalibrationCameraIndex 0, so the test can see the calibration
        // being tied to the current camera.
        var s = new AppSettings { CameraIndex = 2, HasPostureCalibration = true, CalibrationCameraIndex = 0,
            CalibrationFaceWidth = 140, CalibrationPitch = 3, CalibrationQualityScore = 88, CalibrationFaceCenterYPercent = 40 };
        AppSettingsService.ClearPostureCalibration(s);
        Assert.False(s.HasPostureCalibration);
        Assert.Equal(2, s.CalibrationCameraIndex);
        Assert.Equal(0, s.CalibrationFaceWidth + s.CalibrationPitch + s.CalibrationQualityScore + s.CalibrationFaceCenterYPercent);
    }
}
