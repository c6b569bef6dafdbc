/*
 * Looks up interface texts by key in one table of Spanish and English pairs. RequestedLanguage
 * keeps the user's normalized choice, and CurrentLanguage keeps the concrete language it resolves
 * to. T reads CurrentLanguage on every call, so its results switch as soon as ApplyLanguage has
 * set it. ApplyLanguage always goes normalize, resolve, publish: the choice is cleaned, "auto"
 * becomes "es" or "en" from the UI culture, and each text is then copied into the application's
 * resource dictionary. Texts with {0}-style placeholders come back from T unformatted.
 */
using System.Globalization;
using System.Windows;

namespace ErgoWatchPro.Services;

/// <summary>
/// Spanish and English texts of the interface. T and the language normalization touch no WPF
/// type, so they also run where the Windows Desktop runtime is absent; only PublishResources does.
/// </summary>
public static class LocalizationService
{
    /// <summary>
    /// The normalized choice ("es", "en" or "auto"), kept apart from CurrentLanguage so that "auto"
    /// survives resolution. After ApplyLanguage("auto") on a Spanish UI, this stays "auto" while
    /// CurrentLanguage becomes "es". Only ApplyLanguage writes it. Static initializers run in
    /// textual order, so CurrentLanguage's Resolve("auto") runs before Texts is assigned. That
    /// works only because Resolve never reads Texts.
    /// </summary>
    public static string RequestedLanguage { get; private set; } = "auto";

    /// <summary>"es" or "en"; before ApplyLanguage runs it follows the system UI culture.</summary>
    public static string CurrentLanguage { get; private set; } = Resolve("auto");

    /// <summary>Anything other than "es" or "en" (any case, spaces ignored) reads as "auto".</summary>
    public static string NormalizeRequestedLanguage(string? language)
    {
        // A null argument stays null through ?. and then fails the pattern below. Examples: " En "
        // becomes "en"; "es-ES" becomes "es-es", which matches neither value, so a culture name
        // with a region gives "auto".
        var value = language?.Trim().ToLowerInvariant();
        // Returns the trimmed lower-case value itself, so "es" and "en" come back in the exact
        // form that Resolve and T compare against.
        return value is "es" or "en" ? value : "auto";
    }

    /// <summary>
    /// Sets the language and republishes every text as an application resource, so DynamicResource
    /// and SetResourceReference targets in open windows follow the change.
    /// </summary>
    public static void ApplyLanguage(string requested)
    {
        // Resolve passes every value other than "auto" through unchanged, so normalizing first is
        // what keeps CurrentLanguage to "es" or "en". A raw "fr" reaching Resolve would become
        // CurrentLanguage as it stands.
        RequestedLanguage = NormalizeRequestedLanguage(requested);
        // "auto" is resolved again on every call, from the UI culture at that moment. A later
        // ApplyLanguage("auto") can therefore land on a different language if CurrentUICulture has
        // changed in between.
        CurrentLanguage = Resolve(RequestedLanguage);
        // Runs after both assignments because it calls T, which reads CurrentLanguage. Publishing
        // first would store the previous language's texts.
        PublishResources();
    }

    /// <summary>Current language first, then the other one, then the key itself.</summary>
    public static string T(string key)
    {
        // An unknown key is returned as it stands rather than throwing, so T("NoSuchKey") yields
        // "NoSuchKey". Keys compare ordinally and case-sensitively, the Dictionary default for
        // strings, so "close" does not find "Close".
        if (!Texts.TryGetValue(key, out var text)) return key;
        // Only "es" puts Spanish first. "en", and any other value CurrentLanguage could hold, puts
        // English first.
        var (first, second) = CurrentLanguage == "es" ? (text.Es, text.En) : (text.En, text.Es);
        // Null or empty counts as missing at each step. With CurrentLanguage "es" and a pair ("",
        // "Ready"), the result is "Ready"; if both texts are empty, the result is the key.
        return !string.IsNullOrEmpty(first) ? first : !string.IsNullOrEmpty(second) ? second : key;
    }

    /// <summary>
    /// TwoLetterISOLanguageName drops the region, so es-MX and es-ES both give "es". Any other
    /// language, such as fr-FR, and the invariant culture with its "iv", give "en". The culture is
    /// read at call time, not cached.
    /// </summary>
    private static string Resolve(string requested) => requested != "auto"
        ? requested
        : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? "es" : "en";

    // Kept apart from ApplyLanguage so that only this method needs the WPF types.
    private static void PublishResources()
    {
        // Without a running Application, for example when T is used outside the WPF app, the
        // language properties still change but nothing is stored or queued. The texts reach the
        // resources only through a later ApplyLanguage call made after an Application exists.
        if (Application.Current is null) return;
        // The application-level dictionary, where DynamicResource and SetResourceReference lookups
        // end up when no closer dictionary has the key. Setting a value through the indexer adds a
        // missing key or replaces an existing one, and that replacement is what makes dynamic
        // references in open windows refresh.
        var resources = Application.Current.Resources;
        // Each call writes every key, including those whose text is the same in both languages,
        // such as TrayMiniHud's "Mini HUD". Each value is T's result, so a resource shows the same
        // fallback that T would return for that key.
        foreach (var key in Texts.Keys)
            resources[key] = T(key);
    }

    /// <summary>
    /// Maps each key to an (Es, En) pair. The index-initializer syntax calls the indexer setter, so
    /// a key written twice does not throw: the later pair replaces the earlier one. Some pairs
    /// repeat another's text under a different key, such as CorrectionHeadLeft and
    /// CorrectionHeadRight. Some hold composite-format placeholders, including "{0:0}%" in
    /// ErgoQueryDistanceGood, which T returns unformatted. PublishResources also makes every key an
    /// application resource name.
    /// </summary>
    private static readonly Dictionary<string, (string Es, string En)> Texts = new()
    {
        // General states and main window
        ["Monitoring"] = ("Monitorizando", "Monitoring"),
        ["Stopped"] = ("Detenido", "Stopped"),
        ["Disabled"] = ("Desactivado", "Disabled"),
        ["CameraPlaceholder"] = ("La vista de la cámara aparecerá aquí al iniciar la monitorización", "The camera view will appear here once monitoring starts"),
        ["PreviewDisabled"] = ("Vista previa desactivada. El análisis sigue en marcha.", "Preview disabled. Analysis keeps running."),
        ["StartMonitoringHint"] = ("Pulsa Iniciar para empezar a analizar tu postura", "Press Start to begin analysing your posture"),
        ["MonitoringStartedVoice"] = ("Monitorización iniciada.", "Monitoring started."),
        ["MonitoringStoppedVoice"] = ("Monitorización detenida.", "Monitoring stopped."),
        ["UnexpectedError"] = ("Se produjo un error inesperado. Los detalles quedaron en el registro.", "An unexpected error occurred. The details were written to the log."),
        ["FileNotFound"] = ("No se encontró el archivo.", "The file was not found."),
        ["NoPersonInCamera"] = ("No evaluado (sin persona)", "Not evaluated (no person)"),
        ["NotCalibrated"] = ("Sin calibrar", "Not calibrated"),
        ["CalibrationQuality"] = ("Calibrado · {0}%", "Calibrated · {0}%"),

        // Camera
        ["CameraInterrupted"] = ("Se interrumpió la cámara. Revisa que esté conectada y que ninguna otra aplicación la use.", "The camera stopped. Check that it is connected and not in use by another app."),
        ["CameraRecoveryAttempt"] = ("Cámara interrumpida. Reintentando en {0} s…", "Camera interrupted. Retrying in {0} s…"),
        ["CameraRecovered"] = ("Cámara recuperada. La monitorización continúa.", "Camera recovered. Monitoring continues."),
        ["CameraTestOk"] = ("La cámara funciona correctamente.", "The camera works correctly."),
        ["CameraTestFailed"] = ("No se pudo abrir la cámara. Revisa el índice de cámara y que ninguna otra aplicación la use.", "The camera could not be opened. Check the camera index and that no other app is using it."),
        ["TrayCameraUnavailable"] = ("Cámara no disponible", "Camera unavailable"),
        ["TrayBreakShort"] = ("Pausa en", "Break in"),
        ["TrayBreakDue"] = ("Pausa pendiente", "Break due"),

        // Posture states
        ["StateCorrect"] = ("Correcta", "Good"),
        ["StateImprove"] = ("Mejorable", "Could be better"),
        ["StateReview"] = ("Revisar postura", "Check posture"),
        ["StateTooClose"] = ("Demasiado cerca", "Too close"),
        ["StateNoPresence"] = ("Sin presencia", "No presence"),
        ["StateLimited"] = ("Detección limitada", "Limited detection"),
        ["StateNotCalibrated"] = ("Sin calibrar", "Not calibrated"),

        // Presence
        ["PresenceChecking"] = ("Comprobando presencia", "Checking presence"),
        ["PresenceAbsent"] = ("Ausente", "Away"),
        ["PresenceActive"] = ("Presente · activo", "Present · active"),
        ["PresencePresentIdle"] = ("Presente · sin actividad", "Present · idle"),
        ["PresencePersonFaceLimited"] = ("Presente · cara no visible", "Present · face not visible"),

        // Analysis quality and detail
        ["AnalysisQuality"] = ("Calidad del análisis", "Analysis quality"),
        ["AnalysisQualityHigh"] = ("Alta", "High"),
        ["AnalysisQualityReliable"] = ("Fiable", "Reliable"),
        ["AnalysisQualityLimited"] = ("Limitada", "Limited"),
        ["AnalysisQualityChecking"] = ("Comprobando", "Checking"),
        ["AnalysisQualityAbsent"] = ("Sin persona", "No person"),
        ["DetectionConfidence"] = ("Confianza", "Confidence"),
        ["DetailNoFace"] = ("No se detecta ninguna cara", "No face detected"),
        ["DetailEyesUnstable"] = ("Ojos inestables", "Eyes unstable"),
        ["DetailTilt"] = ("Inclinación", "Tilt"),
        ["HeadPitch"] = ("Cabeceo", "Pitch"),
        ["HeadYaw"] = ("Giro", "Turn"),
        ["ShoulderAngle"] = ("Hombros", "Shoulders"),
        ["NeckOffset"] = ("Desplazamiento del cuello", "Neck offset"),
        ["DetailRelativeDistance"] = ("Distancia relativa", "Relative distance"),

        // Corrections (HUD, dashboard, tips and voice)
        ["CorrectionGood"] = ("Buena postura, sigue así", "Good posture, keep it up"),
        ["CorrectionNoFace"] = ("Colócate frente a la cámara", "Sit in front of the camera"),
        ["CorrectionCheckingPresence"] = ("Comprobando si sigues ahí…", "Checking whether you are still there…"),
        ["CorrectionImproveDetection"] = ("Mejora la luz o el encuadre para ver bien tu cara", "Improve the lighting or framing so your face is clearly visible"),
        ["CorrectionCalibrate"] = ("Calibra tu postura para empezar a evaluarla", "Calibrate your posture to start scoring it"),
        ["CorrectionHeadTilt"] = ("Endereza la cabeza", "Straighten your head"),
        ["CorrectionHeadTiltLeft"] = ("Tienes la cabeza inclinada a la izquierda: enderézala", "Your head is tilted left: straighten it"),
        ["CorrectionHeadTiltRight"] = ("Tienes la cabeza inclinada a la derecha: enderézala", "Your head is tilted right: straighten it"),
        ["CorrectionHeadDown"] = ("Levanta la cabeza y sube la mirada a la pantalla", "Lift your head and bring your gaze up to the screen"),
        ["CorrectionHeadUp"] = ("Baja un poco la barbilla", "Lower your chin slightly"),
        ["CorrectionHeadLeft"] = ("Gira la cabeza hacia el centro de la pantalla", "Turn your head back to the centre of the screen"),
        ["CorrectionHeadRight"] = ("Gira la cabeza hacia el centro de la pantalla", "Turn your head back to the centre of the screen"),
        ["CorrectionTooClose"] = ("Aléjate un poco de la pantalla", "Move back a little from the screen"),
        ["CorrectionTooFar"] = ("Acércate un poco a la pantalla", "Move a little closer to the screen"),
        ["CorrectionShoulders"] = ("Nivela los hombros", "Level your shoulders"),
        ["CorrectionShouldersLeftHigh"] = ("Relaja y baja el hombro izquierdo", "Relax and lower your left shoulder"),
        ["CorrectionShouldersRightHigh"] = ("Relaja y baja el hombro derecho", "Relax and lower your right shoulder"),
        ["CorrectionNeckLeft"] = ("Centra la cabeza sobre los hombros, está desplazada a la izquierda", "Centre your head over your shoulders, it is shifted left"),
        ["CorrectionNeckRight"] = ("Centra la cabeza sobre los hombros, está desplazada a la derecha", "Centre your head over your shoulders, it is shifted right"),
        ["MarkedFlexionCorrection"] = ("Cuello muy flexionado: levanta la cabeza", "Neck strongly bent: lift your head"),

        // Sustained posture, alerts and coach
        ["SustainedPostureIssue"] = ("Postura mantenida", "Sustained posture"),
        ["SustainedPostureNone"] = ("Ninguna", "None"),
        ["NextPostureAlert"] = ("Próximo aviso", "Next alert"),
        ["PostureAlertNow"] = ("Ahora", "Now"),
        ["PostureAlertPaused"] = ("En pausa", "Paused"),
        ["PostureTipPrefix"] = ("Consejo postural ·", "Posture tip ·"),
        ["ExerciseSuggestionShort"] = ("prueba una pausa guiada", "try a guided break"),
        ["ExerciseSuggestionMessage"] = ("Llevas un rato en la misma postura. Una breve pausa guiada te ayudará a corregirla.", "You have held the same posture for a while. A short guided break will help you correct it."),
        ["ErgoCoachStable"] = ("Postura estable, sin avisos pendientes", "Posture stable, no pending alerts"),
        ["ErgoCoachWaitingPresence"] = ("Esperando a detectarte", "Waiting to detect you"),
        ["StandBreakMessage"] = ("Es hora de levantarte y moverte un rato.", "Time to stand up and move for a while."),
        ["WristBreakMessage"] = ("Descansa las muñecas: suelta el teclado y el ratón y estira las manos.", "Rest your wrists: let go of the keyboard and mouse and stretch your hands."),
        ["VisualBreakMessage"] = ("Descanso visual: mira algo lejano durante unos segundos.", "Eye break: look at something far away for a few seconds."),
        ["LightingAlertMessage"] = ("La iluminación no es adecuada. Ajusta la luz para cuidar tu vista.", "The lighting is not right. Adjust it to protect your eyes."),
        ["VisualLoadAlertMessage"] = ("Carga visual alta. Parpadea, relaja la mirada y aparta la vista de la pantalla un momento.", "High visual load. Blink, relax your gaze and look away from the screen for a moment."),
        ["EyeClosureAlertMessage"] = ("Llevas los ojos cerrados un buen rato. Si estás cansado, haz una pausa.", "Your eyes have been closed for a while. If you are tired, take a break."),
        ["EyeOneClosedAlertMessage"] = ("Tienes un ojo cerrado desde hace rato. Si te molesta, descansa la vista.", "One eye has been closed for a while. If it bothers you, rest your eyes."),
        ["PostureDriftAlertMessage"] = ("Tu postura ha ido empeorando poco a poco. Vuelve a sentarte erguido.", "Your posture has been slowly getting worse. Sit upright again."),
        ["MarkedFlexionAlertMessage"] = ("Tienes el cuello muy flexionado. Levanta la cabeza y sube la pantalla si hace falta.", "Your neck is strongly bent. Lift your head and raise the screen if needed."),
        ["RespiratoryMaskReminder"] = ("Recuerda ponerte la mascarilla.", "Remember to put on your mask."),
        ["GlassesReminderMessage"] = ("Recuerda ponerte las gafas.", "Remember to put on your glasses."),
        ["KeyboardGloveReminderMessage"] = ("Recuerda ponerte los guantes para el teclado.", "Remember to put on your keyboard gloves."),
        ["GuidedBreakAvailableMessage"] = ("Tienes disponible una pausa guiada para corregir la postura.", "A guided break is available to correct your posture."),
        ["RespiratoryModeEnabledVoice"] = ("Modo de protección respiratoria activado.", "Respiratory protection mode on."),
        ["RespiratoryModeDisabledVoice"] = ("Modo de protección respiratoria desactivado.", "Respiratory protection mode off."),

        // Eyes, lighting, mask, glasses, drift, flexion, movement
        ["EyeStateOpen"] = ("Abiertos", "Open"),
        ["EyeStateLeftClosed"] = ("Ojo izquierdo cerrado · {0} ms", "Left eye closed · {0} ms"),
        ["EyeStateRightClosed"] = ("Ojo derecho cerrado · {0} ms", "Right eye closed · {0} ms"),
        ["EyeStateLeftClosedLong"] = ("Ojo izquierdo cerrado prolongado · {0} ms", "Left eye closed for long · {0} ms"),
        ["EyeStateRightClosedLong"] = ("Ojo derecho cerrado prolongado · {0} ms", "Right eye closed for long · {0} ms"),
        ["EyeStateClosing"] = ("Cerrados · {0} ms", "Closed · {0} ms"),
        ["EyeStateClosedLong"] = ("Cierre prolongado · {0} ms", "Prolonged closure · {0} ms"),
        ["EyeStateNoFace"] = ("Sin cara", "No face"),
        ["EyeStateUnreliable"] = ("Lectura insuficiente", "Insufficient reading"),
        ["LightingOk"] = ("Adecuada", "Good"),
        ["LightingLow"] = ("Poca luz", "Too dark"),
        ["LightingHigh"] = ("Demasiada luz", "Too bright"),
        ["MaskProbable"] = ("Mascarilla probable", "Mask likely"),
        ["MaskNotDetected"] = ("Mascarilla NO detectada", "Mask NOT detected"),
        ["MaskEstimateUncertain"] = ("Comprobando mascarilla", "Checking mask"),
        ["RespiratoryManualActive"] = ("Recordatorio manual (sin estimación por cámara)", "Manual reminder (no camera estimate)"),
        ["GlassesProbable"] = ("Gafas detectadas", "Glasses detected"),
        ["GlassesNotDetected"] = ("Gafas NO detectadas", "Glasses NOT detected"),
        ["GlassesUncertain"] = ("Comprobando gafas", "Checking glasses"),
        ["GlassesManualActive"] = ("Recordatorio manual", "Manual reminder"),
        ["DriftStable"] = ("Estable", "Stable"),
        ["DriftDetectedValue"] = ("Empeorando · −{0} puntos", "Worsening · −{0} points"),
        ["NoCorrectionData"] = ("Aún sin datos", "No data yet"),
        ["MarkedFlexionActive"] = ("Flexión marcada", "Marked flexion"),
        ["MarkedFlexionOk"] = ("Sin flexión marcada", "No marked flexion"),
        ["PosturalTurnDetected"] = ("Giro de cabeza completado. ¡Bien hecho!", "Head turn completed. Well done!"),
        ["PosturalTiltDetected"] = ("Inclinación lateral completada. ¡Bien hecho!", "Side tilt completed. Well done!"),

        // Audio and resources
        ["AudioStatusDisabled"] = ("Sonido y voz desactivados", "Sound and voice off"),
        ["AudioStatusVoiceUnavailable"] = ("Voz no disponible en este sistema", "Voice not available on this system"),
        ["AudioStatusVoiceError"] = ("Error en la última locución", "Last voice message failed"),
        ["AudioStatusCueOn"] = ("Sonido activo", "Sound on"),
        ["AudioStatusVoiceOn"] = ("Voz activa", "Voice on"),
        ["AudioStatusLastOk"] = ("Último aviso {0}", "Last alert {0}"),
        ["AudioTestPhrase"] = ("Esta es la voz que oirás en los avisos.", "This is the voice you will hear in alerts."),
        ["AutomaticWindowsVoice"] = ("Automática (voz de Windows)", "Automatic (Windows voice)"),
        ["QualityUltraEco"] = ("Ultra eco", "Ultra eco"),
        ["QualityEco"] = ("Eco", "Eco"),
        ["QualityBalanced"] = ("Equilibrado", "Balanced"),
        ["QualityPrecision"] = ("Precisión", "Precision"),

        // HUD
        ["HudWaiting"] = ("En espera", "Waiting"),
        ["HudStartHint"] = ("Inicia la monitorización para ver tu postura", "Start monitoring to see your posture"),
        ["MiniHudInfo"] = ("Mini HUD de ErgoWatch PRO. Inicia la monitorización para ver tu postura.", "ErgoWatch PRO mini HUD. Start monitoring to see your posture."),

        // Calibration
        ["CalibrationInProgressShort"] = ("Calibrando…", "Calibrating…"),
        ["CalibrationStartAction"] = ("Empezar", "Start"),
        ["CalibrationFooterHint"] = ("Siéntate como trabajas normalmente y pulsa Empezar.", "Sit as you normally work and press Start."),
        ["CalibrationGuideWaiting"] = ("Esperando imagen de la cámara…", "Waiting for the camera image…"),
        ["CalibrationGuideNoFace"] = ("No se detecta la cara", "No face detected"),
        ["CalibrationGuideTooClose"] = ("Muy cerca", "Too close"),
        ["CalibrationGuideTooFar"] = ("Muy lejos", "Too far"),
        ["CalibrationGuideDistanceOk"] = ("Distancia correcta", "Distance OK"),
        ["CalibrationGuideEyesTwo"] = ("2 ojos", "2 eyes"),
        ["CalibrationGuideEyesOne"] = ("1 ojo", "1 eye"),
        ["CalibrationGuideEyesNone"] = ("Ojos no detectados", "Eyes not found"),
        ["CalibrationGuideLocked"] = ("Referencia guardada", "Reference saved"),
        ["CalibrationAdviceCenterFace"] = ("Coloca la cara en el centro de la imagen", "Place your face in the centre of the image"),
        ["CalibrationAdviceMoveFarther"] = ("Aléjate un poco de la cámara", "Move back a little from the camera"),
        ["CalibrationAdviceMoveCloser"] = ("Acércate un poco a la cámara", "Move a little closer to the camera"),
        ["CalibrationAdviceAlignGuide"] = ("Alinea la cara con la guía", "Line your face up with the guide"),
        ["CalibrationAdviceKeepStill"] = ("Quédate quieto un momento", "Hold still for a moment"),
        ["CalibrationAdviceReady"] = ("Todo listo, mantén la postura", "All set, hold your posture"),
        ["CalibrationPrecheckHint"] = ("Comprobando encuadre, ojos, luz y hombros antes de medir.", "Checking framing, eyes, lighting and shoulders before measuring."),
        ["CalibrationPrecheckDashboard"] = ("Calibración: comprobando el encuadre…", "Calibration: checking the framing…"),
        ["CalibrationPrecheckFailedDetail"] = ("No se pudo preparar la medición. {0}.", "The measurement could not be set up. {0}."),
        ["CalibrationFailureFace"] = ("No se detectó la cara con suficiente claridad. Mejora la luz y colócate frente a la cámara.", "Your face was not detected clearly enough. Improve the lighting and sit facing the camera."),
        ["CalibrationCountdownDashboard"] = ("Calibración: la medición empieza en unos segundos…", "Calibration: measuring starts in a few seconds…"),
        ["CalibrationDoNotMoveHint"] = ("No te muevas hasta que termine.", "Do not move until it finishes."),
        ["CalibrationMeasuringNow"] = ("Midiendo tu postura", "Measuring your posture"),
        ["CalibrationHoldPosture"] = ("Mantén tu postura habitual y mira a la pantalla", "Keep your usual posture and look at the screen"),
        ["CalibrationSampleProgress"] = ("{0} / {1} muestras", "{0} / {1} samples"),
        ["CalibrationCapturePhaseShort"] = ("Muestra {0} de {1}", "Sample {0} of {1}"),
        ["CalibrationCapturePhase"] = ("Muestra {0} de {1} · intento {2} de {3}", "Sample {0} of {1} · attempt {2} of {3}"),
        ["CalibrationCaptureDetail"] = ("Capturando imágenes de referencia…", "Capturing reference images…"),
        ["CalibrationDashboardProgress"] = ("Calibración: {0} de {1} muestras", "Calibration: {0} of {1} samples"),
        ["NoValidFrame"] = ("No se obtuvo ninguna imagen válida. Revisa la cámara y la luz e inténtalo de nuevo.", "No valid image was captured. Check the camera and lighting and try again."),
        ["CalibrationProcessingTitle"] = ("Procesando la calibración", "Processing the calibration"),
        ["CalibrationProcessingPhaseAnalyze"] = ("Analizando las muestras", "Analysing the samples"),
        ["CalibrationProcessingDetail"] = ("{0} imágenes capturadas", "{0} images captured"),
        ["CalibrationProcessingSampleDetail"] = ("Muestra {0} de {1}", "Sample {0} of {1}"),
        ["CalibrationProcessingDashboard"] = ("Calibración: procesando las muestras…", "Calibration: processing the samples…"),
        ["CalibrationProcessingDashboardSample"] = ("Calibración: analizando muestra {0} de {1}…", "Calibration: analysing sample {0} of {1}…"),
        ["CalibrationProcessingPleaseWait"] = ("Espera un momento, por favor…", "Please wait a moment…"),
        ["CalibrationProcessingPercent"] = ("{0}%", "{0}%"),
        ["CalibrationProcessingFooter"] = ("Ya puedes moverte con normalidad.", "You can move normally now."),
        ["CalibrationSavingTitle"] = ("Guardando la calibración", "Saving the calibration"),
        ["CalibrationProcessingPhaseSave"] = ("Guardando tu postura de referencia", "Saving your reference posture"),
        ["CalibrationSavingDetail"] = ("Casi listo…", "Almost done…"),
        ["CalibrationSavingDashboard"] = ("Calibración: guardando…", "Calibration: saving…"),
        ["CalibrationSavedMulti"] = ("Calibración guardada con {0} de {1} muestras.", "Calibration saved with {0} of {1} samples."),
        ["CalibrationReadyDashboard"] = ("Calibración lista. Ya se evalúa tu postura.", "Calibration ready. Your posture is now being scored."),
        ["CalibrationVoiceComplete"] = ("Calibración completada.", "Calibration complete."),
        ["CalibrationSuccessTitle"] = ("Calibración completada", "Calibration complete"),
        ["CalibrationSuccessDetail"] = ("Se usaron {0} de {1} muestras como referencia.", "{0} of {1} samples were used as the reference."),
        ["CalibrationQualityExcellent"] = ("Excelente", "Excellent"),
        ["CalibrationQualityGood"] = ("Buena", "Good"),
        ["CalibrationQualityFair"] = ("Aceptable", "Fair"),
        ["CalibrationDoneAction"] = ("Hecho", "Done"),
        ["CalibrationSuccessHint"] = ("Puedes volver a calibrar cuando cambies de silla, mesa o cámara.", "You can calibrate again whenever you change chair, desk or camera."),
        ["CalibrationFailedTitle"] = ("No se pudo calibrar", "Calibration failed"),
        ["CalibrationRetryAction"] = ("Reintentar", "Try again"),
        ["CalibrationRetryHint"] = ("Corrige lo indicado y pulsa Reintentar.", "Fix what is shown and press Try again."),
        ["FaceNotDetectedCalibration"] = ("No se detectó la cara en las muestras. Mejora la luz y colócate frente a la cámara.", "Your face was not found in the samples. Improve the lighting and sit facing the camera."),
        ["CalibrationNeededDashboard"] = ("Calibra tu postura para volver a evaluarla.", "Calibrate your posture to score it again."),
        ["CalibrationResetPending"] = ("La calibración se borrará al guardar las opciones.", "The calibration will be cleared when you save the options."),
        ["StatusReady"] = ("Listo", "Ready"),
        ["StatusReview"] = ("Revisar", "Check"),
        ["StatusOptional"] = ("Opcional", "Optional"),

        // Options and local data
        ["RestoreDefaultsConfirm"] = ("¿Restaurar todas las opciones a sus valores por defecto?", "Restore all options to their defaults?"),
        ["RestoreDefaultsApplied"] = ("Valores por defecto restaurados. Pulsa Guardar para aplicarlos.", "Defaults restored. Press Save to apply them."),
        ["DeleteLocalDataConfirm"] = ("Se borrarán el historial, las estadísticas y la calibración guardados en este equipo. ¿Continuar?", "The history, statistics and calibration stored on this computer will be deleted. Continue?"),
        ["DeleteLocalDataConfirmFinal"] = ("Esta acción no se puede deshacer. ¿Borrar los datos locales?", "This cannot be undone. Delete the local data?"),
        ["DeleteLocalDataDone"] = ("Datos locales borrados.", "Local data deleted."),
        ["DeleteLocalDataFailed"] = ("No se pudieron borrar todos los datos locales. Los detalles quedaron en el registro.", "Not all local data could be deleted. The details were written to the log."),
        ["LocalDataClearedDashboard"] = ("Historial, estadísticas y calibración borrados.", "History, statistics and calibration deleted."),
        ["ErgoCoachSpeechAvailable"] = ("Voz de Windows disponible", "Windows voice available"),

        // Guided break
        ["StartGuidedBreak"] = ("Empezar", "Start"),
        ["PauseGuidedBreak"] = ("Pausar", "Pause"),
        ["ResumeGuidedBreak"] = ("Continuar", "Resume"),
        ["RepeatGuidedBreak"] = ("Repetir", "Repeat"),
        ["GuidedBreakComplete"] = ("¡Ejercicio completado!", "Exercise complete!"),
        ["GuidedBreakVoiceComplete"] = ("Ejercicio completado. Buen trabajo.", "Exercise complete. Good job."),
        ["GuidedForwardHead"] = ("Cabeza adelantada", "Forward head"),
        ["GuidedForwardHeadText"] = ("Mete la barbilla hacia atrás, como haciendo papada, sin bajar la mirada. Mantén 3 segundos, suelta y repite despacio.", "Draw your chin straight back, as if making a double chin, without looking down. Hold for 3 seconds, release and repeat slowly."),
        ["GuidedRoundedShoulders"] = ("Hombros encorvados", "Rounded shoulders"),
        ["GuidedRoundedShouldersText"] = ("Lleva los hombros hacia atrás y abajo y junta suavemente los omóplatos. Abre el pecho, mantén 3 segundos y relaja.", "Roll your shoulders back and down and gently squeeze your shoulder blades together. Open your chest, hold for 3 seconds and relax."),
        ["GuidedSlouch"] = ("Espalda hundida", "Slouching"),
        ["GuidedSlouchText"] = ("Apoya los pies en el suelo, crece desde la coronilla y estira la espalda. Respira hondo manteniendo la altura y suelta sin hundirte.", "Put your feet flat on the floor, grow tall from the crown of your head and lengthen your back. Breathe deeply while keeping the height, then release without slumping."),
        ["GuidedRecline"] = ("Demasiado recostado", "Leaning back too far"),
        ["GuidedReclineText"] = ("Acércate al respaldo con la pelvis, apoya la zona lumbar y lleva el tronco a vertical. Mueve la pelvis adelante y atrás despacio unas veces.", "Slide your hips back to the backrest, support your lower back and bring your trunk upright. Slowly rock your pelvis forward and back a few times."),
        ["GuidedTiltLeft"] = ("Estiramiento lateral izquierdo", "Left side stretch"),
        ["GuidedTiltLeftText"] = ("Inclina la oreja izquierda hacia el hombro izquierdo sin subirlo. Mantén el estiramiento suave y respira con calma.", "Tilt your left ear towards your left shoulder without raising it. Hold the gentle stretch and breathe calmly."),
        ["GuidedTiltRight"] = ("Estiramiento lateral derecho", "Right side stretch"),
        ["GuidedTiltRightText"] = ("Inclina la oreja derecha hacia el hombro derecho sin subirlo. Mantén el estiramiento suave y respira con calma.", "Tilt your right ear towards your right shoulder without raising it. Hold the gentle stretch and breathe calmly."),

        // Statistics and traces
        ["ExportCsv"] = ("Exportar CSV", "Export CSV"),
        ["CalendarTitle"] = ("Calendario ergonómico", "Ergonomic calendar"),
        ["CalendarPreviousMonth"] = ("◀ Anterior", "◀ Previous"),
        ["CalendarNextMonth"] = ("Siguiente ▶", "Next ▶"),
        ["Close"] = ("Cerrar", "Close"),
        ["ExportJson"] = ("Exportar JSON", "Export JSON"),
        ["TraceCategoryState"] = ("Estado", "State"),
        ["TraceCategoryIssue"] = ("Postura", "Posture"),
        ["TraceCategoryDetection"] = ("Detección", "Detection"),
        ["TraceCategoryEyes"] = ("Ojos", "Eyes"),
        ["TraceCategoryFaceCover"] = ("Mascarilla", "Mask"),
        ["TraceCategoryGlasses"] = ("Gafas", "Glasses"),
        ["TraceDetectionFull"] = ("Completa", "Full"),
        ["TraceDetectionPartial"] = ("Parcial", "Partial"),
        ["TraceCheckingPresence"] = ("Comprobando presencia", "Checking presence"),
        ["TraceNoFace"] = ("Sin cara", "No face"),
        ["TraceFaceUnavailable"] = ("Cara parcial", "Partial face"),
        ["TracePresentBody"] = ("Presente por el torso (sin cara)", "Present by body (no face)"),
        ["TracePresentEyes"] = ("Presente por los ojos (sin cara)", "Present by eyes (no face)"),
        ["TracePresentActivity"] = ("Presente por actividad", "Present by activity"),
        ["TracePresentContinuity"] = ("Presente por continuidad", "Present by continuity"),
        ["TraceMissingEyes"] = ("ojos", "eyes"),
        ["TraceMissingBody"] = ("torso", "body"),
        ["TraceMissingShoulders"] = ("hombros", "shoulders"),
        ["TraceEyesLeftClosed"] = ("Ojo izquierdo cerrado", "Left eye closed"),
        ["TraceEyesRightClosed"] = ("Ojo derecho cerrado", "Right eye closed"),
        ["TraceEyesLeftClosedLong"] = ("Ojo izquierdo cerrado prolongado", "Left eye closed for long"),
        ["TraceEyesRightClosedLong"] = ("Ojo derecho cerrado prolongado", "Right eye closed for long"),
        ["TraceEyesClosedEstimate"] = ("Ojos cerrados", "Eyes closed"),
        ["TraceEyesClosedLong"] = ("Ojos cerrados prolongado", "Prolonged eye closure"),
        ["TraceEyesUnreliable"] = ("Lectura insuficiente", "Insufficient reading"),
        ["TraceFaceCoverProbable"] = ("Mascarilla probable", "Mask likely"),
        ["TraceFaceCoverUncertain"] = ("Mascarilla dudosa", "Mask uncertain"),
        ["TraceHeadTilt"] = ("Cabeza inclinada", "Head tilted"),
        ["TraceHeadTiltLeft"] = ("Cabeza inclinada a la izquierda", "Head tilted left"),
        ["TraceHeadTiltRight"] = ("Cabeza inclinada a la derecha", "Head tilted right"),
        ["TraceHeadDown"] = ("Cabeza baja", "Head down"),
        ["TraceHeadUp"] = ("Cabeza alta", "Head up"),
        ["TraceHeadLeft"] = ("Giro a la izquierda", "Turned left"),
        ["TraceHeadRight"] = ("Giro a la derecha", "Turned right"),
        ["TraceTooClose"] = ("Demasiado cerca", "Too close"),
        ["TraceTooFar"] = ("Demasiado lejos", "Too far"),
        ["TraceShoulderLeftHigh"] = ("Hombro izquierdo elevado", "Left shoulder high"),
        ["TraceShoulderRightHigh"] = ("Hombro derecho elevado", "Right shoulder high"),
        ["TraceShouldersUneven"] = ("Hombros desnivelados", "Shoulders uneven"),
        ["TraceNeckLeft"] = ("Cabeza/cuello desplazado a la izquierda", "Head/neck shifted left"),
        ["TraceNeckRight"] = ("Cabeza/cuello desplazado a la derecha", "Head/neck shifted right"),

        // Ergonomic questions
        ["ErgoQueryPrompt"] = ("Escribe una pregunta o elige una de las propuestas.", "Type a question or pick one of the suggestions."),
        ["ErgoQueryListening"] = ("Escuchando…", "Listening…"),
        ["ErgoQueryHeard"] = ("He entendido: {0}", "I heard: {0}"),
        ["ErgoQuerySpeechUnavailable"] = ("Reconocimiento de voz no disponible para este idioma", "Speech recognition not available for this language"),
        ["ErgoQueryNotMonitoring"] = ("La monitorización está detenida. Iníciala para que pueda responderte.", "Monitoring is stopped. Start it so I can answer."),
        ["ErgoQueryNoPresence"] = ("Ahora mismo no te detecto frente a la cámara.", "I cannot see you in front of the camera right now."),
        ["ErgoQueryLimited"] = ("La detección es limitada ahora mismo; no puedo evaluar tu postura con fiabilidad.", "Detection is limited right now; I cannot score your posture reliably."),
        ["ErgoQueryPostureAnswer"] = ("Tu postura: {0}, {1}/100. {2}.", "Your posture: {0}, {1}/100. {2}."),
        ["ErgoQueryBadNone"] = ("No veo nada que corregir: tu postura es buena.", "I see nothing to correct: your posture is good."),
        ["ErgoQueryBadIssue"] = ("Hay algo que corregir. {0}.", "There is something to correct. {0}."),
        ["ErgoQueryGoodAnswer"] = ("Sí, tu postura es buena ({0}/100).", "Yes, your posture is good ({0}/100)."),
        ["ErgoQueryGoodPartial"] = ("No del todo ({0}/100). {1}.", "Not quite ({0}/100). {1}."),
        ["ErgoQuerySummaryAnswer"] = ("Postura: {0}, {1}/100. {2}. {3} {4}", "Posture: {0}, {1}/100. {2}. {3} {4}"),
        ["ErgoQueryDistanceUnavailable"] = ("No puedo valorar la distancia: está desactivada o falta la calibración.", "I cannot judge the distance: it is disabled or not calibrated."),
        ["ErgoQueryDistanceTooClose"] = ("Estás demasiado cerca de la pantalla. Aléjate un poco.", "You are too close to the screen. Move back a little."),
        ["ErgoQueryDistanceTooFar"] = ("Estás demasiado lejos de la pantalla. Acércate un poco.", "You are too far from the screen. Move a little closer."),
        ["ErgoQueryDistanceGood"] = ("Tu distancia es correcta ({0:0}% de la referencia).", "Your distance is fine ({0:0}% of the reference)."),
        ["ErgoQueryEyesUnavailable"] = ("El control de los ojos está desactivado.", "Eye monitoring is disabled."),
        ["ErgoQueryEyesOpen"] = ("Tienes los ojos abiertos.", "Your eyes are open."),
        ["ErgoQueryLeftEyeClosed"] = ("Tienes el ojo izquierdo cerrado.", "Your left eye is closed."),
        ["ErgoQueryRightEyeClosed"] = ("Tienes el ojo derecho cerrado.", "Your right eye is closed."),
        ["ErgoQueryEyesClosed"] = ("Tienes los ojos cerrados.", "Your eyes are closed."),
        ["ErgoQueryEyesUnreliable"] = ("No veo tus ojos con claridad suficiente.", "I cannot see your eyes clearly enough."),
        ["ErgoQueryBreakDue"] = ("Te toca una pausa ahora.", "A break is due now."),
        ["ErgoQueryBreakNoData"] = ("Aún no tengo datos suficientes sobre tus pausas.", "I do not have enough data about your breaks yet."),
        ["ErgoQueryBreakOk"] = ("No tienes ninguna pausa pendiente.", "No break is pending."),
        ["ErgoQueryBreakNext"] = ("Próxima pausa en {0}.", "Next break in {0}."),

        // Tray
        ["TrayOpen"] = ("Abrir ErgoWatch PRO", "Open ErgoWatch PRO"),
        ["TrayStartMonitoring"] = ("Iniciar monitorización", "Start monitoring"),
        ["TrayStopMonitoring"] = ("Detener monitorización", "Stop monitoring"),
        ["TrayGuidedBreak"] = ("Pausa guiada", "Guided break"),
        ["TrayHud"] = ("HUD ergonómico", "Ergonomic HUD"),
        ["TrayMiniHud"] = ("Mini HUD", "Mini HUD"),
        ["TrayStatistics"] = ("Estadísticas", "Statistics"),
        ["TrayPostureGuide"] = ("Guía de postura", "Posture guide"),
        ["TrayRespiratory"] = ("Protección respiratoria", "Respiratory protection"),
        ["TrayOptions"] = ("Opciones", "Options"),
        ["TrayExit"] = ("Salir", "Exit"),
        ["TrayMinimizedBalloon"] = ("ErgoWatch PRO sigue activo en la bandeja del sistema.", "ErgoWatch PRO keeps running in the notification area."),
        ["ErgoQueryNotUnderstood"] = ("No te he entendido. Inténtalo de nuevo o escribe la pregunta.", "I didn't catch that. Try again or type the question."),
        ["ErgoQuerySpeechFailed"] = ("No se pudo escuchar. Comprueba el micrófono.", "Could not listen. Check the microphone."),

        // Posture guide
        ["PostureGuideTitle"] = ("Guía de postura", "Posture guide"),
        ["PostureGuideScreen"] = ("Pantalla: el borde superior a la altura de los ojos o un poco por debajo, justo delante de ti.", "Screen: its top edge at eye level or slightly below, straight in front of you."),
        ["PostureGuideDistance"] = ("Distancia: a un brazo de la pantalla, la misma que fijaste al calibrar.", "Distance: an arm's length from the screen, the one you set when calibrating."),
        ["PostureGuideHead"] = ("Cabeza: recta y centrada, sin inclinarla ni adelantarla; la barbilla ligeramente recogida.", "Head: straight and centred, neither tilted nor pushed forward; chin slightly tucked."),
        ["PostureGuideShoulders"] = ("Hombros: relajados y a la misma altura; codos junto al cuerpo, a unos 90 grados.", "Shoulders: relaxed and level; elbows close to the body, at about 90 degrees."),
        ["PostureGuideBack"] = ("Espalda: apoyada en el respaldo, con la zona lumbar sostenida.", "Back: against the backrest, with the lower back supported."),
        ["PostureGuideFeet"] = ("Pies: planos en el suelo o en un reposapiés; muslos paralelos al suelo.", "Feet: flat on the floor or a footrest; thighs parallel to the floor."),
    };
}
