/*
 * Sends text messages through a GSM modem on a serial port using AT commands in PDU mode.
 * sendMessage opens the port, calls singleSend once per comma-separated recipient with a pause
 * between them, and closes the port in finally. singleSend writes the send command, then the
 * length and the hex PDU built by encodedSms, and polls the reply for OK, ERROR or NO CARRIER. The
 * message is hex-encoded as big-endian UTF-16, and numbers get an 86 prefix with their digit pairs
 * swapped. spPort, sPduLength and iTempLength are instance state that each call overwrites.
 */
using System;
using System.Text;
using System.Threading;
using System.IO.Ports;

namespace fenviBex
{
    public class gsmModem
    {
        private bool bFlag;
        private SerialPort spPort;
        /// <summary>
        /// Set by encodedSms and read by singleSend straight after it, as the decimal octet count
        /// sent with at+cmgs.
        /// </summary>
        private string sPduLength;
        private int iTempLength;
        public gsmModem()
        {
        }
        /// ***********************************************************************
        /// *功能描述：发送短信息
        /// ***********************************************************************       
        public bool sendMessage(int iPortNum, int iBaudRate, string sCenterNum, string sReceiver, string sMsg, int iDelayTime)
        {
            // Sets a floor of 5000 ms between recipients; 0, negative and smaller values all
            // become 5000.
            iDelayTime = iDelayTime < 5000 ? 5000 : iDelayTime;
            try
            {
                // A failed open is caught inside portOpen; singleSend then finds the port closed
                // and returns 0, so the result becomes false.
                portOpen("COM" + iPortNum, iBaudRate);
                bFlag = true;
                // Recipients are comma-separated; each gets its own submission, and true is
                // returned only when all of them succeed.
                foreach (string s in sReceiver.Split(','))
                {
                    // Only a return of exactly 1 keeps bFlag; 0, -1, -2 or -3 clear it, and later
                    // successes do not set it back.
                    bFlag = singleSend(sCenterNum, s, sMsg) == 1 ? bFlag : false;
                    Thread.Sleep(iDelayTime);
                }
            }
            catch (Exception e)
            {
                // Any exception from opening the port or splitting the recipients gives false, and
                // the port is still closed in finally.
                bFlag = false;
            }
            finally
            {
                portClose();
            }

            return bFlag;
        }
        /// <summary>
        /// Appends CR, waits a fixed second and returns only the bytes already buffered, as ASCII;
        /// a slower reply stays in the buffer for the next read.
        /// </summary>
        private string writeAtCommand(string sAtCommand)
        {
            spPort.Write(sAtCommand);
            spPort.Write("\r");
            Thread.Sleep(1000);
            byte[] bytemessage = new byte[spPort.BytesToRead];
            spPort.Read(bytemessage, 0, bytemessage.Length);
            return Encoding.ASCII.GetString(bytemessage);
        }
        private string getMsgCenterNumber()
        {
            string sCenterNum = "";
            string sResult = writeAtCommand("AT+CSCA?");
            if (sResult.IndexOf("ERROR\r\n") < 0)
            {
                // Takes a fixed slice of 14 characters at offset 20; a reply shorter than 34
                // characters throws ArgumentOutOfRangeException.
                sCenterNum = sResult.Substring(20, 14);
            }
            else return "ERROR";
            return sCenterNum;
        }
        private int portOpen(string sPortName, int iBaudRate)
        {
            //初始化串口
            spPort = new SerialPort(sPortName, iBaudRate);
            // Both timeouts are in milliseconds.
            spPort.ReadTimeout = 600;
            spPort.WriteTimeout = 600;
            spPort.ReceivedBytesThreshold = 10;
            // Uses RTS/CTS hardware flow control.
            spPort.Handshake = System.IO.Ports.Handshake.RequestToSend;
            //打开串口
            try
            {
                if (spPort.IsOpen) { spPort.Close(); }
                spPort.Open();
                return 1;
            }
            catch (Exception e)
            {
                spPort.Close();
                return 0;
            }

        }
        private int singleSend(string sCenterNum, string sReceiver, string sMsg)
        {

            int iResult = 0;
            try
            {
                //检查端口是否关闭，关闭则直接返回
                if (!spPort.IsOpen)
                {
                    return iResult;
                }
                // Selects PDU mode (0) before the send command; the length and PDU below are in
                // that format. Its reply is read here, so that its OK is not taken for the send's.
                writeAtCommand("at+cmgf=0");//设置短消息方式

                string sCommand = "at+cmgs=";

                spPort.Write(sCommand);
                // encodedSms must run before sPduLength is written, because it sets sPduLength as a
                // side effect.
                sCommand = encodedSms(sCenterNum, sReceiver, sMsg);
                // The length goes out as ASCII decimal digits right after at+cmgs=, and CR ends
                // that command before the PDU hex follows.
                byte[] arrLength = Encoding.ASCII.GetBytes(sPduLength);
                spPort.Write(arrLength, 0, arrLength.Length);
                spPort.Write("\r");
                byte[] arrCommand = Encoding.ASCII.GetBytes(sCommand);
                spPort.Write(arrCommand, 0, arrCommand.Length);
                // Ctrl-Z (0x1A) ends the PDU and submits it.
                sCommand = "\x1A";
                spPort.Write(sCommand);
                Thread.Sleep(1000);
                byte[] byteReply = new byte[spPort.BytesToRead];
                spPort.Read(byteReply, 0, byteReply.Length);
                string sReply = Encoding.ASCII.GetString(byteReply);
                int iPolls = 0;
                // Reads and inspects the reply five more times, a second apart; IndexOf > 0 ignores
                // a match at position 0, which the leading echo normally prevents.
                while (iPolls <= 5)
                {
                    if (sReply.IndexOf("OK\r\n") > 0)
                    {
                        iResult = 1;
                        break;
                    }
                    else if (sReply.IndexOf("ERROR\r\n") > 0)
                    {
                        iResult = -1;
                        break;
                    }
                    else if (sReply.IndexOf("\r\nNO CARRIER\r\n") > 0)
                    {
                        iResult = -2;
                        break;
                    }
                    else
                    {
                        Thread.Sleep(1000);
                        byteReply = new byte[spPort.BytesToRead];
                        spPort.Read(byteReply, 0, byteReply.Length);
                        sReply += Encoding.ASCII.GetString(byteReply);
                        iPolls++;
                    }

                }
                // iPolls passes 5 only after six extra reads without a terminal reply, which
                // returns -3; any break leaves iPolls at 5 or less.
                if (iPolls > 5)
                {
                    iResult = -3;
                }
                return iResult;
            }
            catch (Exception e)
            {
                //出现异常返回-1
                return -1;
            }

        }
        /// <summary>
        /// Returns 1 whether or not the port was open, and -1 if closing throws, including when
        /// spPort is null.
        /// </summary>
        private int portClose()
        {
            try
            {
                if (spPort.IsOpen)
                {
                    spPort.Close();
                }
                return 1;
            }
            catch (Exception e)
            {
                return -1;
            }
        }
        private int portState()
        {
            if (spPort.IsOpen)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// Turns each UTF-16BE byte into two uppercase hex digits and prefixes the byte count in
        /// hex: "Hi" gives bytes 00 48 00 69, so the result is "04" + "00480069". An empty message
        /// leaves hexResult null, so .Length throws and singleSend returns -1.
        /// </summary>
        private string pduEncoded(string sMsg)
        {
            String hexResult = null;
            Encoding encode = Encoding.BigEndianUnicode;
            byte[] bytemessage = encode.GetBytes(sMsg);
            for (int i = 0; i < bytemessage.Length; i++)
            {
                hexResult += BitConverter.ToString(bytemessage, i, 1);
            }

            hexResult = string.Format("{0:X2}", hexResult.Length / 2) + hexResult;
            return hexResult;
        }
        /// <summary>
        /// Example "12345" becomes "8612345" (7 digits); swapping pairs gives "682143", the odd
        /// last digit adds "F5", "91" is prepended, and the octet count 5 gives "0591682143F5".
        /// Inputs shorter than 2 characters throw at Substring.
        /// </summary>
        private string encodedCenterNumber(string sCenterNum)
        {
            string sfinalResult = null;
            if (sCenterNum.Substring(0, 2) != "86")
            {
                sCenterNum = string.Format("86{0}", sCenterNum);
            }
            iTempLength = sCenterNum.Length;
            for (int i = 1; i < iTempLength; i += 2)
            {
                sfinalResult = sfinalResult + sCenterNum[i];
                sfinalResult = sfinalResult + sCenterNum[i - 1];
            }
            if (iTempLength % 2 != 0)
            {
                sfinalResult = sfinalResult + 'F';
                sfinalResult = sfinalResult + sCenterNum[iTempLength - 1];
            }
            sfinalResult = string.Format("91{0}", sfinalResult);
            sfinalResult = string.Format("{0:X2}", sfinalResult.Length / 2) + sfinalResult;
            return sfinalResult;
        }
        /// <summary>
        /// Same nibble swap without the 91 type or a length prefix: "12345" gives "682143F5".
        /// </summary>
        private string encodedNumber(string sReceiver)
        {
            string sfinalResult = null;
            if (sReceiver.Substring(0, 2) != "86")
            {
                sReceiver = string.Format("86{0}", sReceiver);
            }
            iTempLength = sReceiver.Length;
            for (int i = 1; i < iTempLength; i += 2)
            {
                sfinalResult = sfinalResult + sReceiver[i];
                sfinalResult = sfinalResult + sReceiver[i - 1];
            }
            if (iTempLength % 2 != 0)
            {
                sfinalResult = sfinalResult + 'F';
                sfinalResult = sfinalResult + sReceiver[iTempLength - 1];
            }
            return sfinalResult;
        }
        private string encodedSms(string sCenterNum, string sReceiver, string sMsg)
        {
            // The SMS-SUBMIT template has an SMSC length of 00, type 11, reference 00, address
            // length 0D (13 digits, as an 86 prefix plus 11 digits gives) and type 91. After the
            // number come PID 00, DCS 08 for UCS2, validity 00 and the user data.
            string sfinalResult = string.Format("0011000D91{0}000800{1}", encodedNumber(sReceiver), pduEncoded(sMsg));

            // Drops the two leading hex characters of the SMSC octet and halves the rest into
            // octets: a PDU of 60 characters gives (60-2)/2 = 29, which is sent as "29".
            sPduLength = string.Format("{0:D2}", (sfinalResult.Length - 2) / 2);
            return sfinalResult;
        }
    }
}
