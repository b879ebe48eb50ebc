/*
 * Supplies XML templates that are built into the assembly as embedded resources and returns them
 * as strings. Each nested class covers one resource subfolder and keeps that segment in a private
 * constant. Its static properties pass the constant and a file name to EmbeddedResource, which
 * builds the full resource name and reads the whole stream. Nothing is cached, so every property
 * read opens and reads the resource again.
 */
using System;
using System.Reflection;
using System.IO;
using System.Text;
using Veldabex.BizObjects;

namespace PrilaVia
{
    class ServiceSettings
    {
        public ServiceSettings()
        {
        }
        public class Templates
        {
            /// <summary>
            /// Reads a template embedded under
            /// PrilaVia.WebService.Templates.{subFolder}.{templateName}. If that resource name is
            /// missing, the stream is null and the StreamReader constructor throws.
            /// </summary>
            internal static StringBuilder EmbeddedResource(string subFolder, string templateName)
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                StringBuilder ret = null;
                // For example, subFolder "User" and templateName "Edit.xml" resolve to
                // PrilaVia.WebService.Templates.User.Edit.xml. The lookup matches exactly, so both
                // parts must equal the embedded resource's name.
                using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(String.Format("PrilaVia.WebService.Templates.{0}.{1}", subFolder, templateName))))
                {
                    ret = new StringBuilder(reader.ReadToEnd());
                    reader.Close();
                }
                return ret;
            }
            public Templates()
            {
            }
            public class CreditPoints
            {
                /// <summary>
                /// Supplies the middle segment of the resource name for every property in this
                /// class.
                /// </summary>
                private const string _subFolder = "CreditPoint";
                public static string SelectSingleUser
                {
                    get
                    {
                        return Templates.EmbeddedResource(_subFolder, "SelectByUser.xml").ToString();
                    }
                }
                /// <summary>
                /// The property name and the name of the file it reads differ, and callers must use
                /// the property name.
                /// </summary>
                public static string Strono
                {
                    get
                    {
                        return Templates.EmbeddedResource(_subFolder, "Storno.xml").ToString();
                    }
                }
                public static string Create
                {
                    get
                    {
                        return Templates.EmbeddedResource(_subFolder, "Create.xml").ToString();
                    }
                }
            }
            public class User
            {
                private const string _subFolder = "User";
                /// <summary>
                /// Reads the file name Create.xml, like CreditPoints.Create, but the different
                /// subfolder selects a different resource.
                /// </summary>
                public static string Created
                {
                    get
                    {
                        return Templates.EmbeddedResource(_subFolder, "Create.xml").ToString();
                    }
                }
                public static string Edit
                {
                    get
                    {
                        return Templates.EmbeddedResource(_subFolder, "Edit.xml").ToString();
                    }
                }
            }
            public class ISTS
            {
                private const string _subFolder = "ISTS";
                public static string IssueToken
                {
                    get
                    {
                        // This literal must stay identical to the embedded file's name, or the
                        // lookup fails.
                        return Templates.EmbeddedResource(_subFolder, "IssueTooken.xml").ToString();
                    }
                }
                public static string SignChallenge
                {
                    get
                    {
                        return Templates.EmbeddedResource(_subFolder, "SignChallenge.xml").ToString();
                    }
                }
            }
        }
    }
}
