/*
 * Builds one ScanDeviceData for each TWAIN source, marking the default source and whether each
 * source has a UI. Any failure in the driver becomes a ScanDeviceException with the original
 * exception inside.
 */
using System;
using System.Linq;
using SybeZo.DeskLink.Data;
using SybeZo.DeskLink.Exceptions;
using Twain;

namespace SybeZo.DeskLink
{
    /// <summary>
    /// Lists the scanners that the TWAIN source manager knows.
    /// </summary>
    class ScanDeviceManager
    {
        public ScanDeviceData[] ListDevices()
        {
            try
            {
                // One manager supplies both the list and the default source, so IsDefault compares
                // sources from the same manager.
                var manager = new SourceManager();
                return manager.Sources.Select(source => new ScanDeviceData
                {
                    Id = source.Id,
                    Name = source.Name,
                    Manufacturer = source.Manufacturer,
                    ProductFamily = source.ProductFamily,
                    IsDefault = source == manager.DefaultSource,
                    IsConfigurable = source.HasUi
                }).ToArray();
            }
            catch (Exception e)
            {
                throw new ScanDeviceException("Could not list the scan devices", e);
            }
        }
    }
}
