using System;

namespace dorvaVik.Network
{
    /*性能超赞的简单，周期是2^113-1的随机数生成器*/
    public class LFSR113
    {
        private UInt32 z1;
        private UInt32 z2;
        private UInt32 z3;
        private UInt32 z4;

        public LFSR113(UInt32 s1, UInt32 s2, UInt32 s3, UInt32 s4)
        {
            z1 = s1;
            z2 = s2;
            z3 = s3;
            z4 = s4;
            // Each seed must exceed the low bits that gen masks off for its register (1, 3, 4 and
            // 7 bits). A smaller seed can drop that register to zero, where it stays.
            if (z1 <= 1)
            {
                throw new ArgumentException("z1 <= 1", "z1");
            }
            if (z2 <= 7)
            {
                throw new ArgumentException("z2 <= 7", "z2");
            }
            if (z3 <= 15)
            {
                throw new ArgumentException("z3 <= 15", "z3");
            }
            if (z4 <= 127)
            {
                throw new ArgumentException("z4 <= 127", "z4");
            }
        }

        public UInt32 gen()
        {
            UInt32 b;
            b = ((z1 << 6) ^ z1) >> 13;
            z1 = ((z1 & 4294967294) << 18) ^ b;
            b = ((z2 << 2) ^ z2) >> 27;
            z2 = ((z2 & 4294967288) << 2) ^ b;
            b = ((z3 << 13) ^ z3) >> 21;
            z3 = ((z3 & 4294967280) << 7) ^ b;
            b = ((z4 << 3) ^ z4) >> 12;
            z4 = ((z4 & 4294967168) << 13) ^ b;
            return z1 ^ z2 ^ z3 ^ z4;
        }

        public UInt32 rgen(UInt32 minN, UInt32 maxN)
        {
            // The range is inclusive and needs maxN >= minN. For 0..9, span is 9 and bucketSize
            // is 4294967295 / 10 = 429496729.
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
                //check bounds
                result = gen() - minN;
                // Each block of bucketSize draws maps to one result. Quotients above span come
                // from the leftover tail and are drawn again.
                result /= bucketSize;
            } while (result > span);
            return result + minN;
        }

        public double fgen()
        {
            // Dividing by 2^32 - 1 lets both 0.0 and 1.0 come out.
            return gen() / (double)UInt32.MaxValue;
        }
    }
}
