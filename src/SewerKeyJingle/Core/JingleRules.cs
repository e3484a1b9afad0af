/*
 * Keeps the chime settings in range and decides, whenever asked, whether the chime should sound
 * for a given squared distance and clock reading. The Sanitize methods replace NaN or infinite
 * input with a default and clamp the rest. ShouldPlay uses them for the radius and the repeat
 * interval.
 */
namespace SewerKeyJingle.Core {
  // Pure gameplay rules. No engine references.
  public static class JingleRules {
    public const float DefaultRadius = 25f;
    public const float MinRadius = 1f;
    public const float MaxRadius = 100f;
    public const float DefaultRepeatSeconds = 5f;
    public const float MinRepeatSeconds = 0.5f;
    public const float MaxRepeatSeconds = 60f;
    public const float DefaultVolume = 0.5f;
    /// <summary>
    /// Example: 0.2 becomes 1, 150 becomes 100, and NaN becomes 25.
    /// </summary>
    public static float SanitizeRadius(float radius) { if (float.IsNaN(radius) || float.IsInfinity(radius)) return DefaultRadius; if (radius < MinRadius) return MinRadius; if (radius > MaxRadius) return MaxRadius; return radius; }
    public static float SanitizeRepeatSeconds(float seconds) { if (float.IsNaN(seconds) || float.IsInfinity(seconds)) return DefaultRepeatSeconds; if (seconds < MinRepeatSeconds) return MinRepeatSeconds; if (seconds > MaxRepeatSeconds) return MaxRepeatSeconds; return seconds; }
    public static float SanitizeVolume(float volume) { if (float.IsNaN(volume) || float.IsInfinity(volume)) return DefaultVolume; if (volume < 0f) return 0f; if (volume > 1f) return 1f; return volume; }
    // now and lastPlayedAt are in the same monotonic seconds domain.
    // A negative elapsed value may appear after a scene/runtime clock reset; reset the
    // repeat timer instead of staying silent until the original timestamp is reached again.
    public static bool ShouldPlay(float squaredDistance, float radius, float now, float lastPlayedAt, float repeatSeconds) {
      if (float.IsNaN(squaredDistance) || float.IsInfinity(squaredDistance) || squaredDistance < 0f) return false;
      float safeRadius = SanitizeRadius(radius);
      // Distance arrives squared and is compared with the squared radius, so the default 25 gives
      // 625.
      if (squaredDistance > safeRadius * safeRadius) return false;
      if (float.IsNaN(now) || float.IsInfinity(now)) return false;
      // A NaN lastPlayedAt means the chime may play at once, while positive infinity keeps it
      // silent.
      if (float.IsNaN(lastPlayedAt)) return true;
      if (float.IsPositiveInfinity(lastPlayedAt)) return false;
      float cooldown = SanitizeRepeatSeconds(repeatSeconds);
      if (now < lastPlayedAt) return true;
      // Example: if it played at 10 with a 5-second repeat, it plays again from now = 15. A repeat
      // of 0.1 is raised to 0.5.
      return now - lastPlayedAt >= cooldown;
    }
  }
}
