using System;
using System.Runtime.CompilerServices;

using UnityEngine;

namespace SYVEVO
{
    /// <summary>
    /// Packs a unit quaternion into 32 bits: the index of the largest component in the top 2 bits,
    /// then three 10-bit fields of sign bit plus 9-bit magnitude.
    /// </summary>
    public static class QuaternionUtilityV2
    {
        #region Private Consts

        /// <summary>
        /// In a unit quaternion, the components other than the largest are each at most 1/sqrt(2),
        /// so this maps to the top 9-bit value.
        /// </summary>
        private const float _maxThreeSmallElements = 0.70710677f; // this is the maximum value obtained by three elements in a quaternion when one of the element is discarded and normalized for maximum precision.
        private const ushort _elementPrecisionMask = 511; // this number consists of 9 bits set to 1 to extract the quaternions precision from the number.
        /// <summary>
        /// Example: a magnitude of 0.5 encodes as round(0.5 * 722.66) = 361.
        /// </summary>
        private const float _encodingMask = _elementPrecisionMask / _maxThreeSmallElements; // this number consists of 9 bits set to 1, and the number must be divided by the maximum value three quaternion elements may obtain once the largest element is discarded and normalized.
        /// <summary>
        /// Example: 361 decodes to 361 * 0.70710677 / 511 = 0.4995.
        /// </summary>
        private const float _decodingMask = _maxThreeSmallElements / _elementPrecisionMask; // this number must be multiplied with the quaternion element to decode its encoded value, it's a number precalculated for better speed.
        private const ushort _shiftNegativeBit = 9; // this value is the position of the sign bit of each element, stored right above its nine precision bits.
        private const ushort _NegBit = 1 << _shiftNegativeBit;  // this value is the negative bit to extract whether the element is going to be stored as negative or positive for maximum precision. The value uses the bit shift to obtain the correct value.
        private const ushort _ushTrue = (ushort)1; // this value explains that true is being used for the conditional operator so that the next line of code is shorter and reads well.
        private const ushort _ushFalse = (ushort)0; // this value explains that false is being used for the conditional operator so that the next line of code is shorter and reads well.

        #endregion

        #region 2 - Reusable buffers

        // Prevents the GC from becoming too invasive with managed arrays on the heap, but on the other hand this is NOT multi-thread safe.
        // XYZ change default w=1
        private static float[] _quatAbsBuffer = new float[4] { 1f, 0, 0, 0 }; // absolute or positive values obtained from the quaternion
        private static float[] _quatBuffer = new float[4] { 1f, 0, 0, 0 }; // copy of the actual quaternion

        #endregion

        #region Compression

        // maximum performance for ending up with a 32 bit unsigned integer, could be even faster if it weren't for the arrays
        // XYZ change W<->Z
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint Compress(float w, float x, float y, float z)
        {
            // fetch absolute values for quaternion components for faster code & determine the largest value
            _quatAbsBuffer[0] = Mathf.Abs(w);
            _quatAbsBuffer[1] = Mathf.Abs(x);
            _quatAbsBuffer[2] = Mathf.Abs(y);
            _quatAbsBuffer[3] = Mathf.Abs(z);

            _quatBuffer[0] = w;
            _quatBuffer[1] = x;
            _quatBuffer[2] = y;
            _quatBuffer[3] = z;

            // search largest value quickly
            float ma = -10; int musi = 0; int i = 0;
            // Strict comparison keeps the first index on ties; the start value of -10 lets any
            // absolute value win.
            for (i = 0; i < 4; ++i)
            {
                if (_quatAbsBuffer[i] > ma)
                {
                    ma = _quatAbsBuffer[i];
                    musi = i;
                }
            }

            // determine the negative bit for storing the compressed floats
            ushort negBit = _quatBuffer[musi] < 0 ? _ushTrue : _ushFalse;

            // pack all three axis quickly
            uint compressed = (uint)musi; uint bit;
            i = 0;

            // Inputs must be normalized; a magnitude above 1/sqrt(2) encodes above 511 and spills
            // into the sign bit and the next field.
            if (i != musi)
                compressed = 
                    (compressed << 10) | 
                    (bit = ((_quatBuffer[i] < 0) ? _ushTrue : _ushFalse) == negBit ? _ushFalse : _ushTrue) << 9  
                    |(ushort)Mathf.Round(_encodingMask * _quatAbsBuffer[i]);
            ++i;

            if (i != musi)
                compressed = 
                    (compressed << 10) | (bit = ((_quatBuffer[i] < 0) ? _ushTrue : _ushFalse) == negBit ? _ushFalse : _ushTrue) << 9  
                    | (ushort)Mathf.Round(_encodingMask * _quatAbsBuffer[i]);
            ++i;

            if (i != musi)
                compressed = 
                    (compressed << 10) | (bit = ((_quatBuffer[i] < 0) ? _ushTrue : _ushFalse) == negBit ? _ushFalse : _ushTrue) << 9  
                    | (ushort)Mathf.Round(_encodingMask * _quatAbsBuffer[i]);
            ++i;

            if (i != musi)
                compressed = 
                    (compressed << 10) | 
                    (bit = ((_quatBuffer[i] < 0) ? _ushTrue : _ushFalse) == negBit ? _ushFalse : _ushTrue) << 9  
                    | (ushort)Mathf.Round(_encodingMask * _quatAbsBuffer[i]);

            return compressed;
        }

        #endregion

        #region Decompression


        // maximum performance for decompression of floats
        // the packed slots hold w, x, y, z; slot i goes to the quaternion's index (i + 3) % 4 (x, y, z, w)
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void DecompressQuaternion(ref Quaternion quaternion, uint compressed)
        {
            // The top 2 bits give the component that was dropped.
            int missing = (int)(compressed >> 30);
            float sqrtAdd = 0;

            // The last packed field sits in the low bits, so the loop walks the component order
            // backwards.
            for (int x = 3; x >= 0; --x)
            {
                if (x != missing)
                {
                    int slot = (x + 3) % 4;
                    quaternion[slot] = ((compressed & _NegBit) > 0f ? -1f : 1f) * ((float)(compressed & _elementPrecisionMask) * _decodingMask);
                    sqrtAdd += quaternion[slot] * quaternion[slot];
                    compressed = compressed >> 10;
                }
            }

            // The largest component is at least 0.5 for a unit quaternion, so 1 - sqrtAdd stays at
            // or above 0.25.
            quaternion[(missing + 3) % 4] = Mathf.Sqrt(1 - sqrtAdd);
        }

        #endregion
    }
}
