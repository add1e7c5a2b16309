/*
 * Empty component the sound manager attaches to run delayed-playback coroutines.
 */
using UnityEngine;
namespace Belvovan.Audio {
    public class JHCoroutineHost : MonoBehaviour { }
}
