using System;
using System.Runtime.CompilerServices;

/// <summary>
/// Implements division of unsigned big integers.
/// </summary>
internal abstract class DivisionBase : ArithmeticBase
{
    /// <summary>
    /// Divide two unsigned integers.
    /// </summary>
    /// <param name="dividend">Pointer to dividend.</param>
    /// <param name="remainder">Pointer to the buffer where the remainder can be written to (optional).</param>
    /// <param name="dividendLength">Reference to the number of digits in the dividend.</param>
    /// <param name="divisor">Pointer to the divisor.</param>
    /// <param name="divisorLength">Divisor's length (number of digits).</param>
    /// <param name="quotient">Pointer to the address where the quotient will be written.</param>
    /// <param name="mode">Indicates how the results should be calculated.</param>
    /// <param name="comparison">Result of comparing dividend and divisor, or -2 if it is not known yet.</param>
    /// <returns>Digit length of quotient.</returns>
    public virtual unsafe uint DivideDigitsUnsafe(uint* dividend, uint* remainder,
                                                  ref uint dividendLength,
                                                  uint* divisor, uint* divisorClone, uint divisorLength,
                                                  uint* quotient, DivisionOptions mode, int comparison)
    {
        // Handles only the simple cases and returns uint.MaxValue when both operands have several
        // digits. dividendLength returns the remainder length; the return value is the quotient
        // length.
        bool wantQuotient = (mode & DivisionOptions.a) != 0;
        bool wantRemainder = (mode & DivisionOptions.c) != 0;
        if (dividendLength == 0)
            return 0;
        // divisorLength is reused as the quotient length. For 7 / 9 the quotient is 0 with length
        // 0, and the remainder is 7 with length 1.
        if (dividendLength == 1 && divisorLength == 1)
        {
            if (wantQuotient)
            {
                *quotient = *dividend / *divisor;
                if (*quotient == 0)
                    divisorLength = 0;
            }
            if (wantRemainder)
            {
                *remainder = *dividend % *divisor;
                if (*remainder == 0)
                    dividendLength = 0;
            }
            return divisorLength;
        }
        // -2 means the comparison has not been made yet.
        if (comparison == -2)
            comparison = DigitMath.e(dividend, dividendLength, divisor, divisorLength);
        if (comparison < 0)
        {
            // |dividend| < |divisor|
            if (wantRemainder)
                DigitCopier.f(dividend, remainder, dividendLength);
            // The quotient is zero, and dividendLength is left unchanged as the remainder's
            // length.
            return 0;
        }
        if (comparison == 0)
        {
            // |dividend| == |divisor|
            if (wantRemainder)
                dividendLength = 0;
            if (wantQuotient)
                *quotient = 1;
            return 1;
        }
        if (divisorLength == 1)
        {
            uint R;
            if (wantQuotient)
            {
                divisorLength = DigitMath.l(dividend, dividendLength, *divisor, quotient, out R);
            }
            else
            {
                // We only need remainder
                R = DigitMath.b(dividend, dividendLength, *divisor);
            }
            // The remainder length is 1 when R is nonzero, otherwise 0.
            if (wantRemainder)
            {
                if (R != 0)
                {
                    dividendLength = 1;
                    *remainder = R;
                }
                else
                {
                    dividendLength = 0;
                }
            }
            return divisorLength;
        }
        // This signals that no simple case applied.
        return uint.MaxValue;
    }

    /// <summary>
    /// Implements bignum division and remainder, with sign handling.
    /// </summary>
    public virtual Digest Divide(Digest dividend, Digest divisor, out Digest remainder, DivisionOptions mode)
    {
        // check parameters
        if (dividend == null)
            throw new System.ArgumentNullException("int1", "Can't be null");
        if (divisor == null)
            throw new System.ArgumentNullException("int2", "Can't be null");
        if (divisor.g == 0)
            throw new System.DivideByZeroException();
        bool returnQuotient = (mode & DivisionOptions.a) != 0;
        bool returnRemainder = (mode & DivisionOptions.c) != 0;
        // handle trivial cases
        if (dividend.g == 0)
        {
            remainder = returnRemainder ? new Digest() : null;
            return returnQuotient ? new Digest() : null;
        }
        if (divisor.g == 1 && divisor.v2[0] == 1)
        {
            remainder = returnRemainder ? new Digest() : null;
            if (!returnQuotient) return null;
            return divisor.t2 ? Digest.l2(dividend) : Digest.l1(dividend);
        }
        // calculate quotient
        bool quotientNegative = dividend.t2 ^ divisor.t2;
        // The result is passed down so DivideDigits does not compare again.
        int comparison = DigitMath.f(dividend.v2, dividend.g, divisor.v2, divisor.g);
        if (comparison < 0)
        {
            // |dividend| < |divisor|
            remainder = returnRemainder ? new Digest(dividend) : null;
            return returnQuotient ? new Digest() : null;
        }
        if (comparison == 0)
        {
            // |dividend| == |divisor|
            remainder = returnRemainder ? new Digest() : null;
            return returnQuotient ? new Digest(quotientNegative ? -1 : +1) : null;
        }
        Digest quotient = null;
        if (returnQuotient)
        {
            // Sized for the largest possible quotient: a 5-digit value divided by a 2-digit value
            // needs at most 4 digits.
            quotient = new Digest(dividend.g - divisor.g + 1, quotientNegative);
        }
        // allocate the remainder with one digit more than the dividend
        if (returnRemainder)
            remainder = new Digest(dividend.g + 1, dividend.t2);
        else
            remainder = null;
        // rn goes in as the dividend length and comes back through the ref as the remainder
        // length.
        uint rn = dividend.g;
        uint quotLen = DivideDigits(dividend.v2, returnRemainder ? remainder.v2 : null, ref rn, divisor.v2, null, divisor.g,
                                 returnQuotient ? quotient.v2 : null, mode, comparison);
        if (returnQuotient)
        {
            // The computed length is set before x1 runs on the result.
            quotient.g = quotLen;
            quotient.x1();
        }
        if (returnRemainder)
        {
            // internal representation may have leading zeroes, so strip them off
            remainder.g = rn;
            remainder.x1();
        }
        return quotient;
    }

    public abstract uint DivideDigits(uint[] dividend, uint[] remainder, ref uint dividendLength, uint[] divisor, uint[] divisorClone, uint divisorLength, uint[] quotient, DivisionOptions mode, int comparison);
}
