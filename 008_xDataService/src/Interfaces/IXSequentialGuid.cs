/*
 * Exposes a current GUID and a Next method for sequential GUIDs.
 */
using System;

namespace xDataService.Interfaces
{
    public interface IXSequentialGuid
    {
        Guid GetCurrentGuid();
        Guid Next();
    }
}
