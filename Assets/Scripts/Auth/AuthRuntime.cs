/*
 * Holds one shared MonoBehaviour reference that any code can set or read.
 */
using UnityEngine;

namespace Assets.Scripts.Auth
{
    public static class AuthRuntime
    {
        public static MonoBehaviour CoroutineHost { get; set; }
    }
}
