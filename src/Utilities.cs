using System;
using System.Linq;

namespace SolveMex
{
    class Utilities
    {

        /// <summary>
        /// Get a part of an array
        /// </summary>
        /// <param name="originalArray"></param>
        /// <param name="startIndex">Starting point from which to copy</param>
        /// <param name="length">Length that the new array should have</param>
        /// <returns></returns>
        public static byte[] SubArray(byte[] originalArray, int startIndex, int length)
        {

            // Throws IndexOutOfRangeException if startIndex + length exceeds originalArray.Length.
            // A length of zero returns an empty array.
            byte[] returnArray = new byte[length];

            for (int i = 0; i < length; i++)
            {

                returnArray[i] = originalArray[startIndex++];

            }

            return returnArray;

        }

        /// <summary>
        /// Returns a new array in reverse order and leaves the input unchanged.
        /// </summary>
        public static byte[] ReverseArray(byte[] array)
        {

            byte[] newArray = new byte[array.Length];

            int lastByte = array.Length - 1;

            for (int i = 0; i < newArray.Length; i++)
            {

                newArray[i] = array[lastByte--];

            }

            return newArray;

        }

        /// <summary>
        /// Joins the decimal values of the bytes with the separator. For example, {1, 2, 5} with
        /// '.' gives "1.2.5". An empty array gives "".
        /// </summary>
        public static string ArrayToSeparatedString(byte[] array, char separator)
        {

            string result = "";

            foreach (byte cur in array)
            {

                // A result of "" can only mean that no byte has been written yet, because every
                // byte adds at least one digit.
                if (result == "")
                {

                    result += cur;

                }
                else
                {

                    result = result + separator + cur;

                }

            }

            return result;

        }

        /// <summary>
        /// Maps each byte directly to the char of the same code, up to the first zero byte, which
        /// ends the string.
        /// </summary>
        public static string ArrayToString(byte[] array)
        {

            string result = "";

            foreach (byte cur in array)
            {

                if (cur == 0)
                {

                    break;

                }

                result += (char) cur;

            }

            return result;

        }

        /// <summary>
        /// Add an element to the beginning of an array
        /// </summary>
        /// <param name="newFirstElement">The element to add</param>
        /// <param name="array">The array in which the element should be added</param>
        /// <returns>New array with the added element</returns>
        internal static byte[] Add(byte newFirstElement, byte[] array)
        {

            byte[] newArray = new byte[array.Length + 1];
            newArray[0] = newFirstElement;

            for (int i = 1; i < newArray.Length; i++)
            {

                newArray[i] = array[i - 1];

            }

            return newArray;

        }

        /// <summary>
        /// Add an element to the end of an array
        /// </summary>
        /// <param name="newLastElement">The element to add</param>
        /// <param name="array">The array in which the element should be added</param>
        /// <returns>New array with the added element</returns>
        internal static byte[] Add(byte[] array, byte newLastElement)
        {

            byte[] newArray = new byte[array.Length + 1];

            int i = 0;

            for (; i < array.Length; i++)
            {

                newArray[i] = array[i];

            }

            newArray[i] = newLastElement;

            return newArray;

        }

        /// <summary>
        /// Add the elements of an array to the end of another array
        /// </summary>
        /// <param name="firstArray">The array by which the other array should be added</param>
        /// <param name="secondArray">The array that should be added to the first array</param>
        /// <returns>New array with the added elements</returns>
        internal static byte[] AddAll(byte[] firstArray, byte[] secondArray)
        {

            byte[] returnArray = new byte[firstArray.Length + secondArray.Length];

            Array.Copy(firstArray, returnArray, firstArray.Length);

            Array.Copy(secondArray, 0, returnArray, firstArray.Length, secondArray.Length);

            return returnArray;

        }

        /// <summary>
        /// Same concatenation as AddAll, and it also returns the combined length through the ref
        /// parameter.
        /// </summary>
        internal static byte[] MergeArrays(byte[] firstArray, byte[] secondArray, ref int length)
        {

            byte[] returnArray = new byte[firstArray.Length + secondArray.Length];

            Array.Copy(firstArray, returnArray, firstArray.Length);

            Array.Copy(secondArray, 0, returnArray, firstArray.Length, secondArray.Length);

            length = returnArray.Length;

            return returnArray;

        }

        /// <summary>
        /// Get the current UNIX time
        /// </summary>
        /// <returns>UNIX time</returns>
        public static long GetCurrentUnixTime()
        {

            // The 1970 DateTime has Kind Unspecified. The subtraction ignores Kind, so both sides
            // are read as UTC, and the cast to long drops the fractional seconds.
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);

            return (long) t.TotalSeconds;

        }

    }
}
