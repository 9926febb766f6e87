/*
 * Converts storage sizes between bytes and MB, GB, TB and PB in binary multiples of 1024, and
 * formats byte counts as short strings with a unit suffix. The quota helpers turn a quota in a
 * chosen unit into total bytes through formatSizeToByte, then subtract used bytes to get free
 * space. The formatters divide by 1024 step by step until the value drops below 1024. They differ
 * in how they trim the result: formatFileSize rounds by magnitude, formatSize rounds to a fixed
 * number of decimals, and formatFloorSize truncates.
 */
using System;

namespace Common
{
    /// <summary>
    /// ファイルサイズ変換系ユーティリティークラス
    /// </summary>
    public class FileSizeConverter
    {
        /// <summary>
        /// クオータ情報から、FreeBytesとTotalBytesを計算する
        /// </summary>
        /// <param name="FreeBytes"></param>
        /// <param name="TotalBytes"></param>
        /// <param name="quota_size"></param>
        /// <param name="usedBytes"></param>
        /// <param name="quota_unit"></param>
        public static void getDriveSpaceByQuoata(ref long FreeBytes, ref long TotalBytes, long quota_size, long usedBytes, int quota_unit)
        {
            // Same calculation with tmUsedBytes set to 0.
            getDriveSpaceByQuoata(ref FreeBytes, ref TotalBytes, quota_size, usedBytes, 0, quota_unit);
        }

        /// <summary>
        /// クオータ情報から、FreeBytesとTotalBytesを計算する(グループサーバー用)
        /// </summary>
        /// <param name="FreeBytes"></param>
        /// <param name="TotalBytes"></param>
        /// <param name="quota_size"></param>
        /// <param name="usedBytes"></param>
        /// <param name="tmUsedBytes"></param>
        /// <param name="quota_unit"></param>
        public static void getDriveSpaceByQuoata(ref long FreeBytes, ref long TotalBytes, long quota_size, long usedBytes, long tmUsedBytes, int quota_unit)
        {
            // Unit codes follow formatSizeToByte (-1 MB, 0 GB, 1 TB); a bad unit or an oversized
            // quota throws before either ref argument is written. For example, 10 in unit 0 gives
            // TotalBytes 10737418240 and, with 4294967296 used, FreeBytes 6442450944. Free space
            // goes negative when usage exceeds the quota.
            long quatByte = formatSizeToByte(quota_size, quota_unit);
            TotalBytes = quatByte;
            FreeBytes = quatByte - usedBytes - tmUsedBytes;
        }

        /// <summary>
        /// inputをunit単位の容量として、byte単位に変換する。<br />
        /// オーバーフローが発生する場合は、例外を投げる。
        /// </summary>
        /// <remarks>小数点以下は切り捨てる</remarks>
        /// <param name="input">入力値</param>
        /// <param name="unit">変換単位（-1：MB、0：GB、1：TB）</param>
        /// <returns>変換結果</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// iとnがオーバーフローする可能性がある場合に発生します。
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// 変換単位指定が不正な場合に発生します。
        /// </exception>
        public static long formatSizeToByte(long input, int unit)
        {
            if (input < 0)
            {
                throw new ArgumentOutOfRangeException("input");
            }
            if (unit != -1 && unit != 0 && unit != 1)
            {
                throw new ArgumentException("unit");
            }

            // Powers of 1024 are exact in double, so the casts give exact long factors.
            long MB = (long)Math.Pow(1024, 2);
            long GB = (long)Math.Pow(1024, 3);
            long TB = (long)Math.Pow(1024, 4);

            // The limit is long.MaxValue divided by the factor, so the multiplication below cannot
            // overflow; for GB the limit is 8589934591, so 8589934592 GB is rejected.
            long maxLength = 0;
            switch (unit)
            {
                case -1:
                    maxLength = long.MaxValue / MB;
                    break;
                case 0:
                    maxLength = long.MaxValue / GB;
                    break;
                case 1:
                    maxLength = long.MaxValue / TB;
                    break;
            }
            if (input > maxLength)
            {
                throw new ArgumentOutOfRangeException("input", "入力されたサイズが大き過ぎます。");
            }

            long result = 0;
            switch (unit)
            {
                case -1:
                    result = input * MB;
                    break;
                case 0:
                    result = input * GB;
                    break;
                case 1:
                    result = input * TB;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Byte形式のサイズを、GB形式のサイズに変換する。
        /// </summary>
        /// <param name="byteSize"></param>
        /// <returns></returns>
        public static double convertByteToGigabyte(long byteSize)
        {
            // Plain floating-point division with no rounding; 1610612736 bytes gives 1.5.
            double gb = byteSize;
            double KB = 1024;
            //あふれても仕方ないので、500バイト切り上げにしない。
            gb = gb / KB / KB / KB;
            return gb;
        }

        /// <summary>
        /// Terabyteからgigabyteに変換する
        /// </summary>
        /// <param name="Terabyte"></param>
        /// <returns></returns>
        public static long convertTerabyteToGigabyte(long Terabyte)
        {
            // Multiplies by 1024, so 2 gives 2048.
            long gb = Terabyte * 1024;

            return gb;
        }

        /// <summary>
        /// ファイルサイズをフォーマットする。
        /// </summary>
        /// <param name="fileSize"></param>
        /// <returns></returns>
        public static string formatFileSize(long fileSize)
        {
            decimal filesize = fileSize;
            // Built from 10240 with scale 1, this is the decimal 1024.0. It serves both as the
            // divisor and as the threshold for moving up to the next unit.
            decimal size1024 = new decimal(10240, 0, 0, false, 1);

            //ゼロバイトの場合
            if (filesize.CompareTo(decimal.Zero) <= 0)
                return "0KB";

            //KBの桁より小さい場合
            if (filesize.CompareTo(size1024) < 0)
                return "1.00KB";

            // Zero and negative sizes returned "0KB" above, and 1 to 1023 bytes returned "1.00KB".
            // From here each division moves up one unit; 1536 bytes becomes 1.5 and is returned in
            // KB.
            filesize = filesize / size1024;
            //KBの単位で表示できる場合
            if (filesize.CompareTo(size1024) < 0)
                return roundSize(filesize).ToString() + "KB";

            filesize = filesize / size1024;
            //MBの桁に収まる場合
            if (filesize.CompareTo(size1024) < 0)
                return roundSize(filesize).ToString() + "MB";

            filesize = filesize / size1024;
            //GBの桁に収まる場合
            if (filesize.CompareTo(size1024) < 0)
                return roundSize(filesize).ToString() + "GB";

            filesize = filesize / size1024;
            //TBの桁に収まる場合
            if (filesize.CompareTo(size1024) < 0)
                return roundSize(filesize).ToString() + "TB";

            // No threshold is checked past TB, so anything of 1024 TB or more is shown in PB.
            filesize = filesize / size1024;
            //桁の範囲を超えた場合
            return roundSize(filesize).ToString() + "PB";

        }

        /// <summary>
        /// 渡されたdecimal型のファイルサイズを四捨五入して返します。
        /// </summary>
        /// <param name="size"></param>
        /// <returns></returns>
        private static decimal roundSize(decimal size)
        {
            // Keeps about three significant digits: two decimals below 10, one below 100, none
            // otherwise. For example, 5.678 gives 5.68, 56.78 gives 56.8 and 567.8 gives 568;
            // halves round away from zero.
            if (size.CompareTo(new decimal(10)) < 0)
            {
                return size = Math.Round(size, 2, MidpointRounding.AwayFromZero);
            }
            else if (size.CompareTo(new decimal(100)) < 0)
            {
                return size = Math.Round(size, 1, MidpointRounding.AwayFromZero);
            }
            else
            {
                return size = Math.Round(size, 0, MidpointRounding.AwayFromZero);
            }
        }

        /// <summary>
        /// ファイルサイズをKB単位でフォーマットする
        /// </summary>
        /// <param name="size"></param>
        /// <param name="decimalPosition"></param>
        /// <returns></returns>
        public static string formatSize(long size, int decimalPosition)
        {
            // Builds a custom format with decimalPosition zeros after the point: 2 gives "0.00",
            // and 0 or a negative count gives "0".
            string decimalFormat = "0";
            for (int i = 0; i < decimalPosition; i++)
            {
                if (i == 0)
                {
                    decimalFormat += ".";
                }
                decimalFormat += "0";
            }

            //差分が存在しない場合や0以下の場合
            if (size == 0 || size < 0)
                return 0.ToString(decimalFormat) + "KB";

            // The decimal value is divided by 1024 per unit, and ToString with the custom format
            // rounds to the requested decimals using the current culture's separator; 2047 bytes
            // with 2 decimals gives 2.00KB.
            decimal dSize = size;
            decimal d1024 = 1024;
            decimal x = dSize / d1024;
            if (x < d1024)
            {
                return x.ToString(decimalFormat) + "KB";
            }
            else
            {
                x = x / d1024;
                if (x < d1024)
                {
                    return x.ToString(decimalFormat) + "MB";
                }
                else
                {
                    // Values of 1024 GB or more are all shown in TB, with no larger unit.
                    x = x / d1024;
                    if (x < d1024)
                    {
                        return x.ToString(decimalFormat) + "GB";
                    }
                    else
                        return x.ToString(decimalFormat) + "TB";
                }
            }
        }

        /// <summary>
        /// 指定したサイズ（KB単位）を指定した小数点位置で切り捨てた文字列表現を取得する。
        /// </summary>
        /// <remarks>
        /// サイズをB(Byte)単位に変換すると99MB545099バイトは、KB単位では99599.5以上となる。<br />
        /// 従ってあまりに大きなサイズを変換する場合はオーバーフローし System.OverflowException が通知されるので注意すること。
        /// </remarks>
        /// <param name="size">最大99589999MB以下の値</param>
        /// <param name="decimalPosition">decimalPosition</param>
        /// <returns>切り捨てされた値（引数をB単位にして丸めるのと近似となる）</returns>
        public static string formatFloorSize(long size, int decimalPosition)
        {
            string decimalFormat = "0";
            for (int i = 0; i < decimalPosition; i++)
            {
                if (i == 0)
                {
                    decimalFormat += ".";
                }
                decimalFormat += "0";
            }

            //差分が存在しない場合や0以下の場合
            if (size == 0 || size < 0)
                return 0.ToString(decimalFormat) + "KB";

            // scales is 10 to the power decimalPosition and is used to truncate rather than round.
            // For 2047 bytes with 2 decimals, x is 1.999..., and floor(199.9)/100 = 1.99, so the
            // result is 1.99KB where formatSize gives 2.00KB.
            double scales = Math.Pow(10, decimalPosition);
            double dSize = size;
            double x = dSize / 1024;
            if (x < 1024)
            {
                return ((Math.Floor(x * scales)) / scales).ToString(decimalFormat) + "KB";
            }
            else
            {
                x = x / 1024;
                if (x < 1024)
                {
                    return ((Math.Floor(x * scales)) / scales).ToString(decimalFormat) + "MB";
                }
                else
                {
                    x = x / 1024;
                    if (x < 1024)
                    {
                        return ((Math.Floor(x * scales)) / scales).ToString(decimalFormat) + "GB";
                    }
                    else
                        return ((Math.Floor(x * scales)) / scales).ToString(decimalFormat) + "TB";
                }
            }
        }

        /// <summary>
        /// 指定したサイズを変換する。
        /// オーバーフローが発生する場合は、例外を投げる。
        /// </summary>
        /// <remarks>小数点以下は切り捨てる</remarks>
        /// <param name="input">入力値</param>
        /// <param name="unit">変換単位（-1：MB、0：GB、1：TB、2：PB）</param>
        /// <returns>変換結果（最大サイズは入力値使用の為 long.MaxValue / 1024 / 1024 + 999999 MB以下）</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// 入力値が大きすぎてオーバーフローが発生する可能性がある場合に発生します。
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// 変換単位指定が不正な場合に発生します。
        /// </exception>
        public static long formatSizeToByte(double input, int unit)
        {
            if (input < 0)
            {
                throw new ArgumentOutOfRangeException("input");
            }
            // Accepts fractional input and also unit 2 for PB, which the long overload rejects.
            if (unit != -1 && unit != 0 && unit != 1 && unit != 2)
            {
                throw new ArgumentException("unit");
            }

            double MB = Math.Pow(1024, 2);
            double GB = Math.Pow(1024, 3);
            double TB = Math.Pow(1024, 4);
            double PB = Math.Pow(1024, 5);

            switch (unit)
            {
                case -1:
                    input = input * MB;
                    break;
                case 0:
                    input = input * GB;
                    break;
                case 1:
                    input = input * TB;
                    break;
                case 2:
                    input = input * PB;
                    break;
            }
            // Floor drops any fractional byte before conversion: 1.5 in unit 0 gives exactly
            // 1610612736, and 0.1 in unit -1 gives 104857 from 104857.6.
            input = Math.Floor(input);
            long result = 0;
            try
            {
                // Convert.ToInt64 throws OverflowException beyond the long range, which is
                // rethrown as ArgumentOutOfRangeException; 8192 in unit 2 is 2^63 bytes and is
                // rejected.
                result = Convert.ToInt64(input);
            }
            catch (OverflowException)
            {
                throw new ArgumentOutOfRangeException("input", "入力されたサイズが大き過ぎます。");
            }
            return result;
        }
    }
}
