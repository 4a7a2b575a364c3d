/*
 * Thin static bridges to ServiceClient: each takes untyped object arguments, casts them to the
 * client and model types, and forwards to the delete, list or domain-suffix call, returning the
 * result as object.
 */
using System.Net.Http;

using ObbeLix;

namespace ObviNex
{
    public partial class ADOperations
    {
        /// <summary>
        /// Throws InvalidCastException if the model is not a DeleteObjectModel or the value is
        /// neither a string nor null.
        /// </summary>
        internal static void SetObjectType(object deleteModel, object objType)
        {
            ((DeleteObjectModel)deleteModel).ObjectType = (string)objType;
        }


        internal static object InvokeDeleteObject(object client, object deleteModel)
        {
            return ((ServiceClient)client).DeleteObject((DeleteObjectModel)deleteModel);
        }


        internal static object InvokeGetObjectsList(object client, object listModel)
        {
            return ((ServiceClient)client).GetObjectsList((ObjectTemplateModel)listModel);
        }


        internal static object InvokeGetDomainSuffix(object client)
        {
            return ((ServiceClient)client).GetDomainSuffix();
        }
    }
}
