using UnityEngine;

namespace Brickwork
{
    // Records a brick's row and slot in the wall.
    public class BrickMarker : MonoBehaviour
    {
        /// <summary>
        /// Both are set by whoever places the brick; nothing here validates or changes them.
        /// </summary>
        public int Row, Slot;
    }
}
