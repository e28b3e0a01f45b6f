/*
 * Produces model ids as new random GUIDs in their default hyphenated text form.
 */
using System;

namespace ValsaRio.Persistence
{
    public class GuidSource : IModelIdSource
    {
        public string Create()
        {
            return Guid.NewGuid().ToString();
        }
    }
}
