/*
 * Decides whether a mandator may use the web service and explains why not. The mandator needs
 * service settings with a PartnerId, a certificate file that exists and loads with the stored
 * password, and a certificate whose expiry is not yet past. The method returns true only when all
 * three hold. On every failure it returns false, and messageResult carries the reason text, except
 * for an expired certificate, where the text stays empty.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using PrilaVia.Logic.Base;
using System.IO;
using Veldabex.BizObjects;

namespace PrilaVia.Logic.Base
{
    internal static class GdvHelperMethods
    {
        public static bool checkWebservicePrecondition(Mandator mandator, out string messageResult)
        {
            // Starts empty so that the success path returns no message.
            messageResult = string.Empty;
            if (mandator.ServiceSettings != null && !string.IsNullOrEmpty(mandator.ServiceSettings.PartnerId))
            {
                if (File.Exists(mandator.ServiceSettings.CertificateFile))
                {
                    try
                    {
                        // The private key isn't persisted, and it leaves the machine key store
                        // when the certificate is disposed.
                        using (X509Certificate2 cer = new X509Certificate2(mandator.ServiceSettings.CertificateFile, mandator.ServiceSettings.CertificatePwd, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable))
                        {
                            // The expiry string is parsed back into a DateTime and compared with
                            // local time, so a certificate counts as usable up to and including
                            // its expiry moment.
                            if (cer != null && DateTime.Parse(cer.GetExpirationDateString()) >= DateTime.Now)
                                return true;
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure while loading, such as a wrong password or an unreadable
                        // file, ends here, and the full exception text goes into the message.
                        messageResult = string.Format("Certificate X509 exception for mandator {0} {1}", mandator.Name, e);
                    }
                }
                else
                {
                    messageResult = string.Format("No Certificate X509 found for mandator {0}", mandator.Name, mandator.ServiceSettings.CertificateFile);
                }
            }
            else
            {
                messageResult = string.Format("Found GDV Exchangers configured for mandator {0}, but will be ingored due of no PartnerId for the given mandator", mandator.Name);
            }
            // Reached by every failure branch. An expired certificate also lands here, with
            // messageResult still empty.
            return false;
        }
    }
}
