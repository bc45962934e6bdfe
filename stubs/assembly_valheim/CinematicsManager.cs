// Stand-in for Valheim's CinematicsManager: only whether a cinematic is playing (false unless a test sets it).
using UnityEngine;

public class CinematicsManager : MonoBehaviour
{
    public static bool s_playing;
    public static bool IsPlaying() => s_playing;
}
