using JalnoNia._Bus.Model;
using System.Text.RegularExpressions;

namespace JalnoNia.Web.Service.Services.BareMetalReports;

/// <summary>
/// Inferred from RigHardware.
/// </summary>
public sealed record RigPlatform(RigPlatformKind Kind, string? Detail) {
    /// <summary>
    /// Firmware or baseboard vendor strings of a hypervisor. Matched against the UEFI vendor
    /// and the motherboard vendor rather than the product model, which every cloud host
    /// overrides with something native and human-like ("Standard PC (Q35 + ICH9, 2009)" is
    /// how a GCP machine announces itself to the guest).
    /// </summary>
    private static readonly Regex HypervisorMarker = new(
        @"\b(virtual machine|vmware|virtualbox|innotek|qemu|kvm|bochs|xen|hvm domu|parallels|hyper-v|amazon ec2|google compute engine|openstack|proxmox|bhyve)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// True when the rig is physical gaming hardware.
    /// </summary>
    public bool IsGamingPC => Kind == RigPlatformKind.PHYSICAL;

    /// <summary>
    /// Classifies the hardware.
    /// </summary>
    /// <remarks>Hyper-V is checked before the graphics card: a guest with GPU-P (DDA) device
    /// assignment still reports Manufacturer "Microsoft Corporation", Model "Virtual Machine".</remarks>
    public static RigPlatform From(RigHardware? hardware) {
        RigComputer? computer = hardware?.Computer;
        // A null GPU list means the hardware was not reported and yields UNKNOWN. Only an empty
        // list means NO_GRAPHICS_CARD, so this check must stay ahead of the Count test.
        if (computer is null || hardware!.Gpus is null) {
            return new RigPlatform(RigPlatformKind.UNKNOWN, null);
        }

        // Blank fields are dropped and the rest joined with " / ", so one regex pass covers all
        // six. The separator keeps words of adjacent fields from fusing into a match. Example:
        // "QEMU" and "Standard PC" give "QEMU / Standard PC".
        string identification = string.Join(
            " / ",
            new[] {
                       computer.Manufacturer,
                       computer.Model,
                       computer.BiosManufacturer,
                       computer.BiosVersion,
                       computer.BoardManufacturer,
                       computer.BoardProduct
                   }
                   .Where(part => !string.IsNullOrWhiteSpace(part)));

        if (HypervisorMarker.IsMatch(identification)) {
            // Detail takes only manufacturer and model, even when the marker came from a BIOS or
            // board field, so it can be empty.
            return new RigPlatform(
                RigPlatformKind.VIRTUAL_MACHINE,
                string.Join(
                    " ",
                    new[] { computer.Manufacturer, computer.Model }.Where(part => !string.IsNullOrWhiteSpace(part))));
        }

        if (hardware.Gpus.Count == 0) {
            return new RigPlatform(RigPlatformKind.NO_GRAPHICS_CARD, null);
        }

        return new RigPlatform(RigPlatformKind.PHYSICAL, null);
    }

    /// <summary>
    /// Explains why the machine is not a full gaming setup.
    /// </summary>
    /// <returns>Null for a physical or unknown machine.</returns>
    public string? Describe() {
        return Kind switch {
            RigPlatformKind.VIRTUAL_MACHINE =>
                $"The machine is a virtual machine ({Detail}).",
            RigPlatformKind.NO_GRAPHICS_CARD =>
                "The machine has no graphics card.",

            _ => null
        };
    }
}
