/*
 * Puts the tag in brackets before the message and passes it to Unity's Debug log, so a Network
 * warning reads "[Network] " plus the text.
 */
namespace Elravan.Log
{
    using UnityEngine;

    public enum TagType
    {
        Network
    }

    public static class Tracer
    {
        public static void LogWarning(string message, TagType tag)
        {
            Debug.LogWarning("[" + tag + "] " + message);
        }

        public static void LogError(string message, TagType tag)
        {
            Debug.LogError("[" + tag + "] " + message);
        }
    }
}
