/*
 * Builds a mono chime as a float sample buffer. It sums several decaying bell tones at staggered
 * start times, then scales the mix to a fixed peak and fades its tail. Build is the only entry
 * point, and the helpers change the buffer in place.
 */
namespace SewerKeyJingle.Core {
  using System;
  // Original mono bell chime.
  public static class JingleSynth {
    public const int SampleRate = 44100;
    public const float DurationSeconds = 1.15f;
    public const float Peak = 0.85f;
    public static float[] Build() {
      // 44100 * 1.15 gives 50715 samples. Normalize runs after all bells are summed, so the 0.85
      // peak applies to the whole mix.
      float[] s = new float[(int)(SampleRate*DurationSeconds)];
      AddBell(s,0f,2093.005f,.42f,.42f);
      AddBell(s,.070f,2637.02f,.40f,.38f);
      AddBell(s,.140f,3135.963f,.38f,.34f);
      AddBell(s,.210f,4186.009f,.52f,.30f);
      AddBell(s,.320f,3135.963f,.46f,.20f);
      AddBell(s,.250f,8372.018f,.22f,.07f);
      Normalize(s,Peak); FadeOut(s,.030f);
      return s;
    }
    static void AddBell(float[] s,float t0,float f,float d,float gain) {
      // A bell that starts outside the buffer is skipped, and one that runs past the end is cut
      // short.
      int o=(int)(t0*SampleRate); if(o<0||o>=s.Length)return; int n=(int)(d*SampleRate); if(o+n>s.Length)n=s.Length-o;
      // The envelope rises linearly over 4 ms, then decays as e^(-7.5t). The tone is the base
      // frequency plus weaker harmonics.
      for(int i=0;i<n;i++){float t=i/(float)SampleRate;float env=Math.Min(1f,t/.004f)*(float)Math.Exp(-7.5f*t);double ph=2*Math.PI*f*t;double tone=Math.Sin(ph)+.22*Math.Sin(ph*2)+.07*Math.Sin(ph*3)+.04*Math.Sin(ph*3.01)+.03*Math.Sin(ph*4.02);s[o+i]+=(float)tone*env*gain;}
    }
    /// <summary>
    /// When the peak is at or below 1e-5, the buffer is left unscaled rather than multiplying
    /// near-silence by a huge gain.
    /// </summary>
    static void Normalize(float[] s,float target){float peak=0;for(int i=0;i<s.Length;i++){float a=Math.Abs(s[i]);if(a>peak)peak=a;}if(peak<=1e-5f)return;float g=target/peak;for(int i=0;i<s.Length;i++)s[i]*=g;}
    /// <summary>
    /// Example: 0.03 s is 1323 samples, and their gain falls linearly from 1 to 0 at the last
    /// sample.
    /// </summary>
    static void FadeOut(float[] s,float seconds){int n=(int)(seconds*SampleRate);if(n<=1||n>s.Length)return;int start=s.Length-n;for(int i=0;i<n;i++){float g=(1f-i/(float)(n-1));s[start+i]*=g;}}
  }
}
