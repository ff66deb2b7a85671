// Stand-in for Outlook, the host program that PIMWeb reaches over COM; it is not Outlook.
// This is the System.Type that PIMWeb's wrappers in src/Outlook call InvokeMember on: like
// IDispatch, it binds late on the target object's own type and passes enums as their numbers.
using System;
using System.Globalization;
using System.Reflection;

namespace OutlookStub
{
    public class OutlookType : TypeDelegator
    {
        public OutlookType() : base(typeof(Application))
        {
        }

        public override object InvokeMember(string name, BindingFlags invokeAttr, Binder binder, object target,
            object[] args, ParameterModifier[] modifiers, CultureInfo culture, string[] namedParameters)
        {
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] is Enum)
                        args[i] = Convert.ToInt32(args[i]);
                }
            }
            return target.GetType().InvokeMember(name, invokeAttr, binder, target, args, modifiers, culture, namedParameters);
        }
    }
}
