using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SYVEVO
{
    /// <summary>
    /// Quaternion Compression / Decompression from UDP Packets
    /// 
    /// Based on the "smallest three" compression method
    /// </summary>
    public static class QuaternionUtility
    {
        /// <summary>
        /// These shared buffers make Compress unsafe to call from more than one thread at once.
        /// </summary>
        private static float[] _quatAbsBuffer = new[] { 1f, 0f, 0f, 0f };
        private static float[] _quatBuffer = new[] { 1f, 0f, 0f, 0f };

        /// <summary>
        /// Compressign Quaternion
        /// </summary>
        /// <param name="w">Quaternion w</param>
        /// <param name="x">Quaternion x</param>
        /// <param name="y">Quaternion y</param>
        /// <param name="z">Quaternion z</param>
        /// <returns>Compressed Quaternion</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint Compress(float w, float x, float y, float z)
        {
            // Local variable
            _quatAbsBuffer[0] = Mathf.Abs(x);
            _quatAbsBuffer[1] = Mathf.Abs(y);
            _quatAbsBuffer[2] = Mathf.Abs(z);
            _quatAbsBuffer[3] = Mathf.Abs(w);

            _quatBuffer[0] = x;
            _quatBuffer[1] = y;
            _quatBuffer[2] = z;
            _quatBuffer[3] = w;

            // Index
            float maxValue = -10.0f;
            int maxIndex = 0;
            int count = 0;

            // Search for the element with the largest absolute value
            count = 0;
            while (count < 4)
            {
                if (_quatAbsBuffer[count] > maxValue)
                {
                    maxValue = _quatAbsBuffer[count];
                    maxIndex = count;
                }
                count++;
            }

            // Save the sign to the positive and negative bits
            ushort ushSign = (_quatBuffer[maxIndex] < 0.0f) ? _ushTrue : _ushFalse;


            // Compressed numeric variable
            uint quatCode = (uint)maxIndex;

            // Defined outside of loops
            count = 0;

            // Run a loop for 3 quaternions other than the maximum absolute value 
            // Bit shifts to the top of the variable to fit the data in the corresponding quaternion
            // Save three quaternions below the max in 30 bits in a 32-bit variable
            // Records positive and negative symbols with a data size of 1 bit
            // Record only the lower 9 bits of the absolute value of the quaternion with a floating point as an integer
            if (count != maxIndex)
            {
                // The three smaller elements are at most 1/√2 in size, so scaling by 722.66 maps
                // 0.7071 to about 511, the largest value that fits in 9 bits.
                quatCode = (quatCode << 10) |
                           (uint)((ushort)((_quatBuffer[count] < 0.0f ? _ushTrue : _ushFalse) == ushSign ? _ushFalse : _ushTrue) << _shiftNegativeBit) |
                           (ushort)Mathf.Round((_quatAbsBuffer[count] * _encodingMask));
            }

            count = count + 1;

            if (count != maxIndex)
            {
                quatCode = (quatCode << 10) |
                           (uint)((ushort)((_quatBuffer[count] < 0.0f ? _ushTrue : _ushFalse) == ushSign ? _ushFalse : _ushTrue) << _shiftNegativeBit) |
                           (ushort)Mathf.Round((_quatAbsBuffer[count] * _encodingMask));
            }

            count = count + 1;

            if (count != maxIndex)
            {
                quatCode = (quatCode << 10) |
                           (uint)((ushort)((_quatBuffer[count] < 0.0f ? _ushTrue : _ushFalse) == ushSign ? _ushFalse : _ushTrue) << _shiftNegativeBit) |
                           (ushort)Mathf.Round((_quatAbsBuffer[count] * _encodingMask));
            }

            count = count + 1;

            if (count != maxIndex)
            {
                quatCode = (quatCode << 10) |
                           (uint)((ushort)((_quatBuffer[count] < 0.0f ? _ushTrue : _ushFalse) == ushSign ? _ushFalse : _ushTrue) << _shiftNegativeBit) |
                           (ushort)Mathf.Round((_quatAbsBuffer[count] * _encodingMask));
            }

            return quatCode;
        }

        /// <summary>
        /// Decompress Quaternion
        /// </summary>
        /// <param name="quaternion">Decompressed quaternion</param>
        /// <param name="compressed">Compressed value</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void DecompressQuaternion(ref Quaternion quaternion, uint compressed)
        {
            // The decoder reads the fields from the lowest bits first, so it walks the indices
            // from 3 down to 0 to undo the encoder's order.
            int maxIndex = (int)(compressed >> 30);

            float sumOfSquares = 0f;

            int count = 3;
            while (count >= 0)
            {
                if (count != maxIndex)
                {
                    // Bit 9 holds the sign flag and the lower 9 bits hold the magnitude; for
                    // example, 511 × (1/722.66) gives about 0.7071.
                    quaternion[count] = ((compressed & _NegBit) > 0 ? -1f : 1f) * ((float)(compressed & 511) * _decodingMask);
                    sumOfSquares += quaternion[count] * quaternion[count];
                    compressed = compressed >> 10;
                }
                count--;
            }

            // The largest element is rebuilt from a unit length; rounding could push the sum of
            // squares above 1, giving NaN.
            quaternion[maxIndex] = (float)Mathf.Sqrt(1f - sumOfSquares);
        }

        /// <summary>
        /// Maximum Value for THREE_SMALL_ELEMENTS
        /// </summary>
        private const float _maxThreeSmallElements = 0.70710677f;

        /// <summary>
        /// Copmress bit size
        /// </summary>
        private const ushort _elementPrecisionMask = 511;

        /// <summary>
        /// Encoding from floating point data to integer data
        /// </summary>
        private const float _encodingMask = 722.66315f;

        /// <summary>
        /// Value use decompressinng 
        /// </summary>
        private const float _decodingMask = (1f / 722.66315f);

        /// <summary>
        /// Shift to positive / negative bit
        /// </summary>
        private const UInt16 _shiftNegativeBit = 9;

        /// <summary>
        /// positive / negative bit
        /// </summary>
        private const UInt16 _NegBit = 512;

        /// <summary>
        /// Bool value
        /// </summary>
        private const UInt16 _ushTrue = 1;

        /// <summary>
        /// Bool value
        /// </summary>
        private const UInt16 _ushFalse = 0;
    }
}
