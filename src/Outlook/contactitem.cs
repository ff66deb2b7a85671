/*
 * Gives Outlook item wrappers a common base that holds the late-binding Type and the raw COM
 * object. A read-only contact wrapper is built on top of it. Each contact property fetches one
 * named Outlook property through InvokeMember and casts it to string. Nothing is cached, so every
 * read is a new COM call.
 */
using System;
using System.Reflection;

namespace Outlook
{
    /// <summary>
    /// Base for the mail, appointment and contact wrappers; Application.CreateItem returns this
    /// type so either of its two subclasses can come back.
    /// </summary>
    public class Item
    {
        /// <summary>
        /// Both fields must be set before any member call; Items and the other factories fill them
        /// right after construction.
        /// </summary>
        public Type outType;
        public object itemObject;
    }

    public class ContactItem : Item
    {
        public string EntryID
        {
            get
            {
                return (string)outType.InvokeMember("EntryID", BindingFlags.GetProperty, null, itemObject, null);
            }
        }

        // Full Name
        public string FileAs
        {
            // Reads Outlook's FileAs property, which is separate from the FullName property below.
            get
            {
                return (string)outType.InvokeMember("FileAs", BindingFlags.GetProperty, null, itemObject, null);
            }
        }

        // Company Name
        public string CompanyName
        {
            get
            {
                return (string)outType.InvokeMember("CompanyName", BindingFlags.GetProperty, null, itemObject, null);
            }
        }

        // FullName
        public string FullName
        {
            get
            {
                return (string)outType.InvokeMember("FullName", BindingFlags.GetProperty, null, itemObject, null);
            }
        }

        // JobTitle
        public string JobTitle
        {
            get
            {
                return (string)outType.InvokeMember("JobTitle", BindingFlags.GetProperty, null, itemObject, null);
            }
        }

        // HomeTelephoneNumber
        public string HomeTelephoneNumber
        {
            get
            {
                return (string)outType.InvokeMember("HomeTelephoneNumber", BindingFlags.GetProperty, null, itemObject, null);
            }
        }

        // BusinessAddress
        public string BusinessAddress
        {
            get
            {
                return (string)outType.InvokeMember("BusinessAddress", BindingFlags.GetProperty, null, itemObject, null);
            }
        }

        // Notes
        public string Body
        {
            get
            {
                return (string)outType.InvokeMember("Body", BindingFlags.GetProperty, null, itemObject, null);
            }
        }

        // BusinessTelephoneNumber
        public string BusinessTelephoneNumber
        {
            get
            {
                return (string)outType.InvokeMember("BusinessTelephoneNumber", BindingFlags.GetProperty, null, itemObject, null);
            }
        }


    }
}
