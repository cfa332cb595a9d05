/*
 * Opens the upload window only when there are exactly two arguments and the second matches a key
 * derived from drive C's volume serial number; otherwise the program exits without showing
 * anything.
 */
using System;
using System.Windows.Forms;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace symevia
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main( string[] args )
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);


            // Reads the volume serial number of drive C through WMI.
            ManagementObject driveC = new ManagementObject("Win32_LogicalDisk.DeviceID=\"C:\"");
            string voluSN = (string)driveC.Properties["VolumeSerialNumber"].Value;

            //文字列をbyte型配列に変換
            byte[] bs = Encoding.UTF8.GetBytes(voluSN);

            //MD5CryptoServiceProviderオブジェクトを作成する
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            //md5.ComputeHashメソッドを呼び出して、指定したbyte型配列の
            //ハッシュ値を計算
            byte[] bst = md5.ComputeHash(bs);
			
            // Lowercase hex with two digits per byte, so the 16-byte hash gives 32 characters.
            StringBuilder result = new StringBuilder();

            foreach (byte b in bst)
            {
                result.Append(b.ToString("x2"));
            }
            string xxx;

            // The key is the first 8 hex characters of the hash followed by the serial number
            // itself.
            xxx = result.ToString().Substring( 0, 8 ) + voluSN;
            if( args.Length == 2 && xxx == args[1] )
            {
                // args[0] is the input file that MainForm reads and then deletes.
                Application.Run( new MainForm( args[0] ) );
            }
        }
    }
}
