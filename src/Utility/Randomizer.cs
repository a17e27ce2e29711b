/*
 * Shuffles an array in place with the Fisher–Yates method; empty and one-element arrays are left
 * as they are.
 */
using System;

namespace Shared.Utility
{
    public static class Randomizer
    {
        public static void Randomize<T>(T[] items)
        {
            var rand = new Random();
            // Example for length 3: index 2 swaps with a random index from 0 to 2, then index 1
            // with one from 0 to 1.
            for (var i = items.Length; i > 1; i--)
            {
                var swapIndex = rand.Next(i);
                var temp = items[swapIndex];
                items[swapIndex] = items[i-1];
                items[i-1] = temp;
            }
        }
    }
}
