/*
 * Scrambles a credential string reversibly under a caller-given key and restores it. EncryptString
 * runs six rounds. Each round reverses the working text, permutes its characters in blocks of ten,
 * using MapA for the first three rounds and g_iMap_B for the last three, and then substitutes
 * characters through the two key pads with a running sum and the key. DecryptString undoes the
 * same steps in the opposite order with the inverse helpers, so both need the same key and the
 * same round sequence. Two char arrays trade roles as source and destination at each step, and
 * every step keeps the text at the input's length.
 */
using System;
using System.Runtime.ExceptionServices;

namespace Ixdevia.Enterprise.OnlinePatch
{
    /// <summary>
    /// Reversible scrambling of credentials exchanged between machines.
    /// The caller specifies the key. This algorithm is <b>weak</b>; it is intended as a balance
    /// between security and ease of use, and should not be used for database string encryption.
    /// </summary>
    public static class CredentialCrypto
    {
        /// <summary>
        /// DecryptString writes its result into a buffer of this size, so its input must not be
        /// longer.
        /// </summary>
        private const Int32 SecureaccessMaxCredentials          = 256;
        /// <summary>
        /// EncryptString writes its last substitution into a buffer of this size, so its input must
        /// not be longer; unused slots stay '\0' and mark where the result ends.
        /// </summary>
        private const Int32 SecureaccessMaxEncryptedCredentials = 512;
        /// <summary>
        /// Substitution alphabets: scrambling finds each character's position on the decode pad and
        /// emits encode-pad characters, and unscrambling does the reverse lookup. Any edit to
        /// either string makes earlier output undecodable.
        /// </summary>
        private const String g_szEncodeKeyPad_CS                = "~mL}txQ\"D=ou;vU&<d>`8?.7I{%5!/W-10\\)lT$GVC*z3O9'[KhrH+anj2w]iX|,k#S4sgM(RcBENYpZFJb6Py@:A_eqf^";
        private const String g_szDecodeKeyPad_CS                = "|}&UJ;e!h?q`kX0~clL2/.%{['VuZK4OY-*rjAB,>]HpFGy5\\vI1+Ctd@)SD\"nmz#g93fQ=wi67T8xsWN_bRPE:$<(Mo^a";

        /**
         * pszSource - max 256 characters
         */
        public static void EncryptString(String pszSource, out String pszDestination, string pszKey)
        {
            // Empty as well as null input is rejected with ArgumentNullException, so an empty
            // credential cannot be scrambled.
            if (String.IsNullOrEmpty(pszSource))
            {
                throw new ArgumentNullException("pszSource");
            }

            Int32 uLength                                         = pszSource.Length;
            // Allocated one slot longer than the text; that last slot is never written, so it
            // stays '\0'.
            Char[] pszEncryptedCredentials                        = new Char[uLength + 1];
            Char[] pszEncryptedCredentials_Temp                   = new Char[uLength + 1];
            Char[] pszKeyReversed                                 = null;
            Char[] pszKeyReversed_2                               = null;
            Int32  uKeyLength                                     = 0;

            // A null or empty key leaves both key arrays null, and every substitution step then
            // runs without a key.
            if (pszKey != null)
            {
                uKeyLength                                           = pszKey.Length;
                if (uKeyLength > 0)
                {
                    pszKeyReversed                                    = new Char[uKeyLength + 1];
                    pszKeyReversed_2                                  = new Char[uKeyLength + 1];
                }
            }

            pszSource.CopyTo(0, pszEncryptedCredentials_Temp, 0, uLength);

            if (pszKeyReversed != null)
            {
                // pszKeyReversed ends up holding the key in its given order and pszKeyReversed_2
                // holds it reversed; the rounds alternate between them, and each keeps a trailing
                // '\0' slot.
                pszKey.CopyTo(0, pszKeyReversed, 0, uKeyLength);
                ReverseString(pszKeyReversed, pszKeyReversed_2, uKeyLength);
            }

            // Round one: reverse, permute, substitute. Because source and destination swap at each
            // call, the text always sits in the array the next call reads.
            ReverseString(pszEncryptedCredentials_Temp, pszEncryptedCredentials, uLength);
            MapScrambleString(pszEncryptedCredentials, pszEncryptedCredentials_Temp, uLength, MapA, MapAMax);
            KeyPadScrambleString(pszEncryptedCredentials_Temp, pszEncryptedCredentials, uLength, pszKeyReversed);

            ReverseString(pszEncryptedCredentials, pszEncryptedCredentials_Temp, uLength);
            MapScrambleString(pszEncryptedCredentials_Temp, pszEncryptedCredentials, uLength, MapA, MapAMax);
            KeyPadScrambleString(pszEncryptedCredentials, pszEncryptedCredentials_Temp, uLength, pszKeyReversed_2);

            ReverseString(pszEncryptedCredentials_Temp, pszEncryptedCredentials, uLength);
            MapScrambleString(pszEncryptedCredentials, pszEncryptedCredentials_Temp, uLength, MapA, MapAMax);
            KeyPadScrambleString(pszEncryptedCredentials_Temp, pszEncryptedCredentials, uLength, pszKeyReversed);

            ReverseString(pszEncryptedCredentials, pszEncryptedCredentials_Temp, uLength);
            // Rounds four to six use g_iMap_B instead of MapA; DecryptString depends on this exact
            // sequence of maps and keys.
            MapScrambleString(pszEncryptedCredentials_Temp, pszEncryptedCredentials, uLength, g_iMap_B, MapBMax);
            KeyPadScrambleString(pszEncryptedCredentials, pszEncryptedCredentials_Temp, uLength, pszKeyReversed_2);

            ReverseString(pszEncryptedCredentials_Temp, pszEncryptedCredentials, uLength);
            MapScrambleString(pszEncryptedCredentials, pszEncryptedCredentials_Temp, uLength, g_iMap_B, MapBMax);
            KeyPadScrambleString(pszEncryptedCredentials_Temp, pszEncryptedCredentials, uLength, pszKeyReversed);

            ReverseString(pszEncryptedCredentials, pszEncryptedCredentials_Temp, uLength);
            MapScrambleString(pszEncryptedCredentials_Temp, pszEncryptedCredentials, uLength, g_iMap_B, MapBMax);

            Char[] pszEncryptedString                             = new Char[SecureaccessMaxEncryptedCredentials];
            // The final substitution goes into the larger buffer; only its first uLength slots are
            // written.
            KeyPadScrambleString(pszEncryptedCredentials, pszEncryptedString, uLength, pszKeyReversed_2);

            // The result is cut at the first '\0'; the slot right after the text always holds one.
            int index                                              = Array.IndexOf(pszEncryptedString, '\0');
            if (index == -1)
            {
                index                                                = pszEncryptedString.Length;
            }

            pszDestination                                         = new string(pszEncryptedString, 0, index);
        }

        /// <summary>
        /// Reverses EncryptString step for step: each round substitutes back, un-permutes and then
        /// reverses, with the keys in the opposite order and the g_iMap_B rounds first.
        /// </summary>
        public static void DecryptString(String pszSource, out String pszDestination, string pszKey)
        {
            if (String.IsNullOrEmpty(pszSource))
            {
                throw new ArgumentNullException("pszSource");
            }

            Int32 uLength                                         = pszSource.Length;
            Char[] pszEncryptedCredentials                        = new Char[uLength + 1];
            Char[] pszEncryptedCredentials_Temp                   = new Char[uLength + 1];
            Char[] pszKeyReversed                                 = null;
            Char[] pszKeyReversed_2                               = null;
            Int32  uKeyLength                                     = 0;

            if(pszKey != null)
            {
                uKeyLength                                           = pszKey.Length;
                if (uKeyLength > 0)
                {
                    pszKeyReversed                                   = new Char[uKeyLength + 1];
                    pszKeyReversed_2                                 = new Char[uKeyLength + 1];
                }
            }

            //Copy supplied source into our working array
            pszSource.CopyTo(0, pszEncryptedCredentials_Temp, 0, uLength);

            //Reverse key so we use it in the reverse order it was encrypted with
            if(pszKeyReversed != null)
            {
                pszKey.CopyTo(0, pszKeyReversed, 0, uKeyLength);
                ReverseString(pszKeyReversed, pszKeyReversed_2, uKeyLength);
            }

            // pszKeyReversed_2 comes first because EncryptString used it in its last substitution.
            KeyPadUnscrambleString(pszEncryptedCredentials_Temp, pszEncryptedCredentials, uLength, pszKeyReversed_2);
            MapUnscrambleString(pszEncryptedCredentials, pszEncryptedCredentials_Temp, uLength, g_iMap_B, MapBMax);

            ReverseString(pszEncryptedCredentials_Temp, pszEncryptedCredentials, uLength);
            KeyPadUnscrambleString(pszEncryptedCredentials, pszEncryptedCredentials_Temp, uLength, pszKeyReversed);
            MapUnscrambleString(pszEncryptedCredentials_Temp, pszEncryptedCredentials, uLength, g_iMap_B, MapBMax);

            ReverseString(pszEncryptedCredentials, pszEncryptedCredentials_Temp, uLength);
            KeyPadUnscrambleString(pszEncryptedCredentials_Temp, pszEncryptedCredentials, uLength, pszKeyReversed_2);
            MapUnscrambleString(pszEncryptedCredentials, pszEncryptedCredentials_Temp, uLength, g_iMap_B, MapBMax);

            ReverseString(pszEncryptedCredentials_Temp, pszEncryptedCredentials, uLength);
            KeyPadUnscrambleString(pszEncryptedCredentials, pszEncryptedCredentials_Temp, uLength, pszKeyReversed);
            // From here on MapA is undone, matching EncryptString's first three rounds.
            MapUnscrambleString(pszEncryptedCredentials_Temp, pszEncryptedCredentials, uLength, MapA, MapAMax);

            ReverseString(pszEncryptedCredentials, pszEncryptedCredentials_Temp, uLength);
            KeyPadUnscrambleString(pszEncryptedCredentials_Temp, pszEncryptedCredentials, uLength, pszKeyReversed_2);
            MapUnscrambleString(pszEncryptedCredentials, pszEncryptedCredentials_Temp, uLength, MapA, MapAMax);

            ReverseString(pszEncryptedCredentials_Temp, pszEncryptedCredentials, uLength);
            KeyPadUnscrambleString(pszEncryptedCredentials, pszEncryptedCredentials_Temp, uLength, pszKeyReversed);
            MapUnscrambleString(pszEncryptedCredentials_Temp, pszEncryptedCredentials, uLength, MapA, MapAMax);

            Char[] pszDecryptedCredentials                      = new Char[SecureaccessMaxCredentials];
            // This last reverse undoes the one EncryptString made before its first round, and it
            // writes into the 256-slot result buffer.
            ReverseString(pszEncryptedCredentials, pszDecryptedCredentials, uLength);

            // Cut at the first '\0'; every slot past the text is still '\0'.
            int index = Array.IndexOf(pszDecryptedCredentials, '\0');
            if (index == -1)
            {
                index = pszDecryptedCredentials.Length;
            }

            pszDestination                                      = new string(pszDecryptedCredentials, 0, index);
        }

        #region Private Methods

        /// <summary>
        /// Writes the first uLength characters of pszSource into pszDestination in reverse order,
        /// so "abc" with uLength 3 gives "cba". Slots from uLength on are left as they were. The
        /// return value is always true, and callers ignore it.
        /// </summary>
        private static bool ReverseString(Char[] pszSource, Char[] pszDestination, Int32 uLength)
        {
            Int32 ui                                            = 0;
            Int32 uj                                            = uLength - 1;

            while (ui < uLength)
            {
                pszDestination[ui]                              = pszSource[uj];
                ui++;
                uj--;
            }
            return true;
        }

        /// <summary>
        /// Permutes the text in blocks of uMapLength. For each block it walks the map in order and
        /// copies source[block start + map entry] to the next destination slot, skipping entries
        /// that reach past the block. Example with MapA and length 4: only entries 3, 1, 0 and 2
        /// are below 4, so the destination is source[3], source[1], source[0], source[2].
        /// </summary>
        private static bool MapScrambleString(Char[] pszSource, Char[] pszDestination, Int32 uLength, Int32[] piMap, Int32 uMapLength)
        {
            Int32 i                                             = 0;
            Int32 j                                             = 0;
            Int32 uMapBaseIndex                                 = 0;
            Int32 uMapSize                                      = 0;

            Boolean bContinue                                   = true;

            // The first block holds the whole text when it is no longer than the map.
            if (uLength > uMapLength)
            {
                uMapSize                                        = uMapLength;
            }
            else
            {
                uMapSize                                        = uLength;
            }

            while (bContinue)
            {
                if (piMap[j] < uMapSize)
                {
                    pszDestination[i]                           = pszSource[uMapBaseIndex + piMap[j]];
                    i++;
                }
                j++;

                // Stops once every position is filled; this needs the map to hold each of 0 to
                // uMapLength-1 exactly once, or some block would never fill.
                if (i >= uLength)
                {
                    bContinue                                   = false;
                }

                // Moves to the next block and shrinks it for the tail: for length 12 the second
                // block has size 2, so only entries 1 and 0 apply, giving destination[10] =
                // source[11] and destination[11] = source[10].
                if (j >= uMapLength)
                {
                    j                                           = 0;
                    uMapBaseIndex                              += uMapLength;
                    if ((uLength - i) > uMapLength)
                    {
                        uMapSize                                = uMapLength;
                    }
                    else
                    {
                        uMapSize                                = uLength - i;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Inverse of MapScrambleString: it walks the map the same way but writes source[i] to
        /// destination[block start + map entry], putting each character back where it was taken
        /// from. With MapA and length 4, input wxyz becomes yxzw, which MapScrambleString turns
        /// back into wxyz.
        /// </summary>
        private static bool MapUnscrambleString(Char[] pszSource, Char[] pszDestination, Int32 uLength, Int32[] piMap, Int32 uMapLength)
        {
            Int32 i                                             = 0;
            Int32 j                                             = 0;
            Int32 uMapBaseIndex                                 = 0;
            Int32 uMapSize                                      = 0;

            Boolean bContinue                                   = true;

            if (uLength > uMapLength)
            {
                uMapSize                                        = uMapLength;
            }
            else
            {
                uMapSize                                        = uLength;
            }

            while (bContinue)
            {
                if (piMap[j] < uMapSize)
                {
                    pszDestination[uMapBaseIndex+piMap[j]]      = pszSource[i];
                    i++;
                }
                j++;

                if (i >= uLength)
                {
                    bContinue                                   = false;
                }

                if (j >= uMapLength)
                {
                    j                                           = 0;
                    uMapBaseIndex                              += uMapLength;
                    if ((uLength - i) > uMapLength)
                    {
                        uMapSize                                = uMapLength;
                    }
                    else
                    {
                        uMapSize                                = uLength - i;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Substitutes by a running sum. Each character's decode-pad position is added to uIndex
        /// and wrapped by the pad length; the current key character's decode-pad position is then
        /// added and wrapped the same way, and the encode-pad character at that offset is written.
        /// Because uIndex carries over, each output depends on every earlier matched character.
        /// Example with no key and a pad longer than 12: characters at decode positions 5 and 7
        /// come out as encode-pad characters 5 and 12.
        /// </summary>
        private static bool KeyPadScrambleString(Char[] pszSource, Char[] pszDestination, Int32 uLength, Char[] pszKey)
        {
            Int32 ix;
            Int32 i;
            Int32 j;
            Int32 uIndex                                        = 0;
            Int32 uIndexKey                                     = 0;
            Int32 uIndexOffset                                  = 0;
            Int32 keyLength                                     = 0;

            if (pszKey != null)
            {
                // new string(pszKey) includes the array's trailing '\0' slot, so keyLength is one
                // more than the key text and the key cycle has one extra step;
                // KeyPadUnscrambleString counts it the same way.
                keyLength                                          = new string(pszKey).Length;
            }

            Boolean bMatch;
            Int32 uEncodeKeyPadLength                           = g_szEncodeKeyPad_CS.Length;
            Char[] pszEncodeKeyPad                              = g_szEncodeKeyPad_CS.ToCharArray();
            Int32 uDecodeKeyPadLength                           = g_szDecodeKeyPad_CS.Length;
            Char[] pszDecodeKeyPad                              = g_szDecodeKeyPad_CS.ToCharArray();

            for (ix = 0; ix < uLength; ix++)
            {
                i                                               = GetCharKeyPadIndex(pszSource[ix], pszDecodeKeyPad, uDecodeKeyPadLength, out bMatch);

                if (bMatch)
                {
                    uIndex += i;
                    if (uIndex >= uEncodeKeyPadLength)
                    {
                        uIndex                                  -= uEncodeKeyPadLength;
                    }

                    if (keyLength > 0)
                    {
                        j                                       = GetCharKeyPadIndex(pszKey[uIndexKey], pszDecodeKeyPad, uDecodeKeyPadLength, out bMatch);

                        if (bMatch)
                        {
                            uIndexOffset                        = uIndex + j;
                            if (uIndexOffset >= uEncodeKeyPadLength)
                            {
                                uIndexOffset                    -= uEncodeKeyPadLength;
                            }
                        }
                        else
                        {
                            // A key character not on the decode pad adds nothing, but the key
                            // position still advances.
                            uIndexOffset                        = uIndex;
                        }
                        uIndexKey++;
                        if (uIndexKey >= keyLength)
                        {
                            uIndexKey                           = 0;
                        }
                    }
                    else
                    {
                        uIndexOffset                            = uIndex;
                    }
                    pszDestination[ix]                          = pszEncodeKeyPad[uIndexOffset];
                }
                else
                {
                    // A character not on the decode pad is copied unchanged and neither moves the
                    // running sum nor advances the key.
                    pszDestination[ix]                          = pszSource[ix];
                }
            }
            return true;
        }

        /// <summary>
        /// Inverse of KeyPadScrambleString. It finds the character on the encode pad, subtracts the
        /// key character's decode-pad position, and then subtracts the previous such result
        /// (uPrevKeyIndex) to recover the original position, wrapping each subtraction by the pad
        /// length. Continuing the scramble example, encode positions 5 and 12 give 5 - 0 = 5 and 12
        /// - 5 = 7, the original decode positions.
        /// </summary>
        private static bool KeyPadUnscrambleString(Char[] pszSource, Char[] pszDestination, Int32 uLength, Char[] pszKey)
        {

            Int32 ix;
            Int32 i;
            Int32 j;
            Int32 uPrevKeyIndex                                 = 0;
            Int32 uOffset                                       = 0;
            Int32 uIndexKey                                     = 0;
            Int32 uIndexOffset                                  = 0;
            Int32 keyLength                                     = 0;

            if (pszKey != null)
            {
                keyLength = new string(pszKey).Length;
            }

            Boolean bMatch;
            Int32 uEncodeKeyPadLength                           = g_szEncodeKeyPad_CS.Length;
            Char[] pszEncodeKeyPad                              = g_szEncodeKeyPad_CS.ToCharArray();
            Int32 uDecodeKeyPadLength                           = g_szDecodeKeyPad_CS.Length;
            Char[] pszDecodeKeyPad                              = g_szDecodeKeyPad_CS.ToCharArray();

            ix                                                  = 0;
            uPrevKeyIndex                                       = 0;
            while (ix < uLength)
            {
                i                                               = GetCharKeyPadIndex(pszSource[ix], pszEncodeKeyPad, uEncodeKeyPadLength, out bMatch);

                if (bMatch)
                {
                    if (keyLength > 0)
                    {
                        j                                       = GetCharKeyPadIndex(pszKey[uIndexKey], pszDecodeKeyPad, uDecodeKeyPadLength, out bMatch);

                        if (bMatch)
                        {
                            // Wrapped difference: when i < j the pad length is added so the result
                            // stays in range.
                            uOffset = (i < j) ? uEncodeKeyPadLength - j + i : i - j;
                        }
                        else
                        {
                            uOffset                             = i;
                        }
                        uIndexKey++;
                        if (uIndexKey >= keyLength)
                        {
                            uIndexKey                           = 0;
                        }
                    }
                    else
                    {
                        uOffset                                 = i;
                    }

                    // Wraps with the decode-pad length while the key step wrapped with the
                    // encode-pad length; the inversion holds when both pads are equally long.
                    uIndexOffset                                = (uOffset < uPrevKeyIndex) ? uDecodeKeyPadLength - uPrevKeyIndex + uOffset : uOffset - uPrevKeyIndex;
                    pszDestination[ix]                          = pszDecodeKeyPad[uIndexOffset];
                    uPrevKeyIndex                               = uOffset;
                }
                else
                {
                    // Unmatched characters pass through and leave uPrevKeyIndex and the key
                    // position unchanged, as in KeyPadScrambleString.
                    pszDestination[ix]                          = pszSource[ix];
                }
                ix++;
            }
            return true;
        }

        /// <summary>
        /// Linear search that returns the first position of cSource on the pad with bMatch true, or
        /// 0 with bMatch false when it is absent; callers must check bMatch, since 0 is also a
        /// valid position.
        /// </summary>
        private static Int32 GetCharKeyPadIndex(Char cSource, Char[] pszKeyPad, Int32 uKeyPadLength, out Boolean bMatch)
        {
            Int32 i;
            Int32 uIndex                                        = 0;
            bMatch                                              = false;


            for(i=0; i< uKeyPadLength; i++)
            {
                if(cSource == pszKeyPad[i])
                {
                    bMatch                                      = true;
                    break;
                }
                uIndex++;
            }

            if(!bMatch)
            {
                uIndex                                          = 0;
            }
            return uIndex;
        }

        #endregion

        /// <summary>
        /// A permutation of 0 to 9 with each value once, which MapScrambleString needs to fill
        /// every block and MapUnscrambleString needs to invert it.
        /// </summary>
        private static readonly Int32[] MapA                    = { 3, 5, 1, 9, 7, 0, 4, 8, 6, 2 };
        /// <summary>
        /// Also a permutation of 0 to 9, used by rounds four to six.
        /// </summary>
        private static readonly Int32[] g_iMap_B                = { 8, 2, 3, 7, 4, 9, 6, 0, 5, 1 };
        /// <summary>
        /// Block length for MapA, equal to its element count.
        /// </summary>
        private const Int32 MapAMax                             = 10;
        private const Int32 MapBMax                             = 10;
    }
}
