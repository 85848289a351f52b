/*
 * Builds an IPP request in its binary form and posts it over HTTPS to a device. IppTagMsg encodes
 * one attribute, and IppMessage collects them through addTag. WriteIppMessage lays out the header,
 * the operation attributes and the document bytes in that order. SendData opens the HTTPS request
 * stream and has WriteIppMessage fill it before reading the response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;



namespace NetAdmin.Agent.ServiceBase
{
    public class IppTagMsg
    {
        private IppTag tag;
        private string name = "";
        private string value = "";

        public IppTagMsg(IppTag tag, string name, string value)
        {
            this.tag = tag;
            this.name = name;
            this.value = value;
        }

        /// <summary>
        /// Writes the tag byte, then the UTF-8 name and value, each preceded by its byte length as
        /// two big-endian bytes. For example, the name "a" is written as 0x00 0x01 0x61. Only the
        /// low 16 bits of a length are written.
        /// </summary>
        public void WriteBytes(Stream ms)
        {
            ms.WriteByte((byte)tag);
            byte[] utf = Encoding.UTF8.GetBytes(name);
            ms.WriteByte((byte)(utf.Length >> 8));
            ms.WriteByte((byte)utf.Length);
            ms.Write(utf, 0, utf.Length);
            utf = Encoding.UTF8.GetBytes(value);
            ms.WriteByte((byte)(utf.Length >> 8));
            ms.WriteByte((byte)utf.Length);
            ms.Write(utf, 0, utf.Length);
        }
    }

    public class IppMessage
    {
        /// <summary>
        /// Version 1, with minorVer left at its default of 0, puts version 1.0 in the header.
        /// </summary>
        private byte majorVer = 0x1;
        private byte minorVer;
        private IppOperation operation = IppOperation.GetPrinterAttributes;
        private List<IppTagMsg> tags = new List<IppTagMsg>();
        private byte[] data;
        /// <summary>
        /// data is written unchanged after the attribute groups and must not be null, since
        /// WriteIppMessage reads its Length.
        /// </summary>
        public IppMessage(IppOperation operation, byte[] data)
        {
            this.operation = operation;

            this.data = data;

        }

        public void addTag(IppTagMsg tag)
        {
            tags.Add(tag);
        }

        public void WriteIppMessage(Stream str)
        {
            // Header layout: two version bytes, then the operation ID as two bytes with a zero
            // high byte, so only values up to 255 fit. Last comes a request ID of 1 written as
            // four big-endian bytes.
            str.WriteByte(majorVer);
            str.WriteByte(minorVer);
            str.WriteByte(0x0);
            str.WriteByte((byte)operation);
            str.WriteByte(0x0);
            str.WriteByte(0x0);
            str.WriteByte(0x0);
            str.WriteByte(0x1);

            // operation-attributes
            str.WriteByte(0x1);

            foreach (IppTagMsg tag in tags)
            {
                tag.WriteBytes(str);
            }
            //Attributes 
            str.WriteByte(0x2);
            //End of tag 
            str.WriteByte(0x3);
            // The document bytes follow the end-of-attributes tag directly, with no length prefix.
            str.Write(data, 0, data.Length);
        }

        //for WIN7 proxy: only a certificate that the machine trusts and that names the device is accepted
        public bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

        public void SendData(string host, string url)
        {
            HttpWebRequest request;
            IPAddress ipAddress;
            if (IPAddress.TryParse(host, out ipAddress))
            {
                if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    request = (HttpWebRequest)WebRequest.Create("https://[" + host.Replace(@"%" + ipAddress.ScopeId, "") + "]" + url);
                }
                else
                {
                    request = (HttpWebRequest)WebRequest.Create("https://" + host + url);
                }
            }
            else
            {
                request = (HttpWebRequest)WebRequest.Create("https://" + host + url);
            }
            request.ContentType = "application/ipp";
            request.Method = "POST";
            request.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult); //for WIN7 proxy
            using (Stream writer = request.GetRequestStream())
            {
                WriteIppMessage(writer);
            }
            // GetResponse throws WebException when the request fails or the server returns an
            // error status. On success the response is closed unread, so the caller learns only
            // that the post went through.
            HttpWebResponse resp = (HttpWebResponse)request.GetResponse();
            resp.Close();
        }

    }
}
