#!/usr/bin/env bash
# Stand-in for the TEK 2.0 handheld (README, "Stand-ins"): its two drives are the folders
# stubs/out/handheld/tek2 and stubs/out/handheld/userdata (with .sync/versions, the firmware
# version then the app version, and .sync/status), and its USB hub, controller, storage, disk,
# partition and logical-disk entries are the WMI stand-in's description file. HANDHELD_ROOT, if
# set, is another folder for the two drives.
#   handheld.sh plug [FIRMWARE APP]   plugs it in (default 2.0.0 and 1.4.0)
#   handheld.sh unplug                takes it out: its drives are gone
set -euo pipefail
root=${HANDHELD_ROOT:-$(cd "$(dirname "$0")" && pwd)/out/handheld}
wmi=${WMI_DESCRIPTION:-$(cd "$(dirname "$0")" && pwd)/out/wmi.txt}
if [ "${1:-}" = unplug ]; then
  : > "$wmi"
  rm -rf "$root"
  exit 0
fi
mkdir -p "$root/tek2" "$root/userdata/.sync/status"
printf '%s\n%s\n' "${2:-2.0.0}" "${3:-1.4.0}" > "$root/userdata/.sync/versions"
hub='USB\VID_2328&PID_03F1&MI_00\7&1A2B3C4&0&0000'
controller='PCI\VEN_8086&DEV_A36D\3&11583659&0&A0'
storage='USBSTOR\DISK&VEN_SELBELIO&PROD_TEK_2.0&REV_0001\TEK2SN0001'
{
  printf 'Win32_USBHub\tDeviceID=%s\n' "$hub"
  printf 'Win32_USBController\tDeviceID=%s\tPNPDeviceID=%s\n' "$controller" "$controller"
  printf 'Win32_USBControllerDevice\tAntecedent=Win32_USBController.DeviceID=%s\tDependent=Win32_USBHub.DeviceID=%s\n' "$controller" "$hub"
  # Drive 8 (LUN 0) is tek2, drive 9 (LUN 1) is userdata.
  for lun in 0 1; do
    name=$([ $lun = 0 ] && echo tek2 || echo userdata)
    disk="\\\\.\\PHYSICALDRIVE$((8 + lun))"
    partition="Disk #$((8 + lun)), Partition #0"
    printf 'Win32_PnPEntity\tDeviceID=%s&%s\tPNPDeviceID=%s&%s\n' "$storage" $lun "$storage" $lun
    printf 'Win32_USBControllerDevice\tAntecedent=Win32_USBController.DeviceID=%s\tDependent=Win32_PnPEntity.DeviceID=%s&%s\n' "$controller" "$storage" $lun
    printf 'Win32_DiskDrive\tDeviceID=%s\tPNPDeviceID=%s&%s\tInterfaceType=USB\n' "$disk" "$storage" $lun
    printf 'Win32_DiskPartition\tDeviceID=%s\n' "$partition"
    printf 'Win32_LogicalDisk\tDeviceID=%s\tName=%s\tVolumeName=%s\n' "$root/$name" "$root/$name" $name
    printf 'Win32_DiskDriveToDiskPartition\tAntecedent=Win32_DiskDrive.DeviceID=%s\tDependent=Win32_DiskPartition.DeviceID=%s\n' "$disk" "$partition"
    printf 'Win32_LogicalDiskToPartition\tAntecedent=Win32_DiskPartition.DeviceID=%s\tDependent=Win32_LogicalDisk.DeviceID=%s\n' "$partition" "$root/$name"
  done
} > "$wmi"
