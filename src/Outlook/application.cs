/*
 * Starts or attaches to Outlook through COM late binding and hands out wrappers for its namespace
 * and for new items. The constructor resolves a Type from the ProgID and creates the application
 * object from it. Every wrapper it returns gets that same Type, so later calls can reach members
 * by name through InvokeMember. If the ProgID lookup throws NotImplementedException, the Type is
 * instead an instance of OutlookStub.OutlookType; the cast requires that class to derive from
 * Type.
 */
using System;

namespace Outlook
{
    public class Application
    {
        /// <summary>
        /// Type used for every late-bound InvokeMember call, and passed on to each wrapper created
        /// here.
        /// </summary>
        public Type outType;

        public object outObject;

        public Application()
        {
            try
            {
                outType = Type.GetTypeFromProgID("Outlook.Application", true);

            }
            catch (NotImplementedException)
            {
                // No COM here (Mono): take the Outlook stand-in in stubs/Outlook
                outType = (Type)Activator.CreateInstance(Type.GetType("OutlookStub.OutlookType, OutlookStub", true));
            }
            catch (Exception e)
            {
                // Any other failure leaves outObject null, which PIMServer.startPIMServer checks
                // before reporting that Outlook cannot be reached.
                outObject = null;
                Console.WriteLine(e);
                return;
            }

            // Reached only when a Type was obtained; this creates the live application object that
            // every member call targets.
            outObject = Activator.CreateInstance(outType);
        }

        public NameSpace GetNameSpace(string s)
        {
            NameSpace ns = new NameSpace();
            object[] param = { s };
            ns.outType = outType;
            // The name string goes straight to Outlook's GetNameSpace; PIMServer passes MAPI.
            ns.nsObject = outType.InvokeMember("GetNameSpace", System.Reflection.BindingFlags.InvokeMethod, null, outObject, param);
            return (ns);
        }

        public Item CreateItem(OlItemType itemType)
        {
            // Only mail and appointment types get a wrapper; any other OlItemType returns null and
            // creates no item.
            if (itemType == OlItemType.olMailItem)
            {
                MailItem mailItem = new MailItem();
                object[] param = {itemType};
                mailItem.outType = outType;
                mailItem.itemObject = outType.InvokeMember("CreateItem", System.Reflection.BindingFlags.InvokeMethod, null, outObject, param);
                return (mailItem);
            }
            else
                if (itemType == OlItemType.olAppointmentItem)
            {
                AppointmentItem appointmentItem = new AppointmentItem();
                object[] param = { itemType };
                appointmentItem.outType = outType;
                appointmentItem.itemObject = outType.InvokeMember("CreateItem", System.Reflection.BindingFlags.InvokeMethod, null, outObject, param);
                return (appointmentItem);
            }
            return null;
        }
    }
}
