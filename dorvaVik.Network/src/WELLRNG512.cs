using System;
using System.Collections.Generic;

namespace dorvaVik.Network
{
    /*周期2^512的无比随机的随机数生成器*/
    public class WELLRNG512
    {
        public WELLRNG512(UInt32[] init_state)
        {
            // Exactly 16 words are needed. They are copied, so later changes to the caller's array
            // do not reach the generator.
            if (init_state == null || init_state.Length != 16)
            {
                throw new ArgumentException("init_state.Length != 16", "init_state");
            }
            init_state.CopyTo(state, 0);
        }

        public UInt32 gen()
        {
            UInt32 a, b, c, d;
            a = state[index];
            // Masking with 15 keeps every tap index inside the 16-word state.
            c = state[(index + 13) & 15];
            b = a ^ c ^ (a << 16) ^ (c << 15);
            c = state[(index + 9) & 15];
            c ^= (c >> 11);
            a = state[index] = b ^ c;
            d = a ^ ((a << 5) & 0xDA442D20U);
            // Adding 15 modulo 16 steps the index back by one, so 0 becomes 15.
            index = (index + 15) & 15;
            a = state[index];
            state[index] = a ^ b ^ d ^ (a << 2) ^ (b << 18) ^ (c << 28);
            return state[index];
        }

        public UInt32 rgen(UInt32 minN, UInt32 maxN)
        {
            // Same inclusive-range rejection sampling as LFSR113.rgen. maxN must not be below
            // minN.
            UInt32 span = maxN - minN;
            // A range of one value, or the full 32-bit range, leaves nothing to scale: the divisor
            // below would wrap to 0.
            if (span == 0)
            {
                return minN;
            }
            if (span == UInt32.MaxValue)
            {
                return gen();
            }
            UInt32 bucketSize = UInt32.MaxValue / (span + 1);
            //modulo is not uniformly distributed
            // we need to make sure that the last couple of values higher
            // than the module value are never generated
            if (UInt32.MaxValue % (span + 1) == span)
            {
                //we need to eliminate a single value (u32LargestInt)
                bucketSize++; // use the module value instead
            }
            UInt32 result;
            do
            {
                result = gen() - minN;
                result /= bucketSize;
            } while (result > span);
            return result + minN;
        }

        public double fgen()
        {
            // The result lies in [0, 1], with both ends possible.
            return gen() / (double)UInt32.MaxValue;
        }

        private UInt32 index = 0;
        private UInt32[] state = new UInt32[16];
    }
}
