/*
 * Builds and runs an ordered list of upgrade steps for one connected device. develop reads the
 * versions the device reports and picks firmware sections from the archive by number for the
 * connection protocol. It appends file sends for sections newer than the device's, or regardless
 * when force is set, with pauses and reboots between them, and fills in the summary text and byte
 * total. execute walks the list over an open connection, reports each step to the status form and
 * retries failed sends; after most reboots it rediscovers the device, reopens the connection and
 * logs in again on the UI thread. execute relies on the summary, total and archive that develop
 * stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using Comms;
using UniversalUpgradeTool.Archive;

using CommonForms;

namespace UniversalUpgradeTool
{
    /// <summary>
    /// One entry of a plan: what to do, the text shown on the status form, and the data it needs.
    /// The filename field carries different things per action: the destination name for SEND_FILE
    /// and TRY_FILE, the wait in milliseconds for PAUSE, and an optional boot delay for REBOOT.
    /// payload is only set for file sends.
    /// </summary>
    class UpgradeStep
    {
        /// <summary>
        /// Kinds of step that execute acts on. TRY_FILE sends like SEND_FILE, but the step counts
        /// as done whatever the send returns. REDEVELOP makes execute rebuild the plan, without
        /// force, from the connection's current info and start again from the first step.
        /// </summary>
        public enum Action
        {
            SEND_FILE,
            REBOOT,
            REDISCOVER,
            REDEVELOP,
            PAUSE,
            TRY_FILE
        }

        public UpgradeStep.Action action;
        public string description;
        public string filename;
        /// <summary>
        /// Bytes to upload. Its length is what execute gives the status form as the size of the
        /// step, and 0 is given when it is null.
        /// </summary>
        public byte[] payload;

        public UpgradeStep(UpgradeStep.Action action, string description, string filename, byte[] payload)
        {
            this.action = action;
            this.description = description;
            this.filename = filename;
            this.payload = payload;
        }
    };

    // A plan is a list of actions (along with their data) that will be performed in some sequence
    class UpgradePlan : List<UpgradeStep>
    {
        /// <summary>
        /// Device the plan was last built for; set by develop.
        /// </summary>
        private ClockConnectionInfo target;
        /// <summary>
        /// Archive kept from develop so that a REDEVELOP step can rebuild the plan without being
        /// given it again.
        /// </summary>
        private BeltaraArchive firmwareSet;

        /// <summary>
        /// Display text for the device, built at the start of develop from the device type, the
        /// optional name and the serial.
        /// </summary>
        public string targetDescription;
        /// <summary>
        /// Comma-separated list of the parts and versions that will change, shown by execute at the
        /// start of each pass.
        /// </summary>
        public string newVersions;
        /// <summary>
        /// Sum of payload bytes counted for the plan, given to the status form as the overall size.
        /// For combined clock images only the chosen section's length is counted. In the per-model
        /// path it also decides whether a reboot is added.
        /// </summary>
        public int totalDataSize;

        /// <summary>
        /// Form on whose thread execute shows the login dialog after a reboot.
        /// </summary>
        private Form parent;
        private string username;
        private string authPass;
        private string privPass;

        /// <summary>
        /// These passwords are handed to the login form when execute logs in again after a reboot.
        /// </summary>
        public string AuthPass
        {
            get { return authPass; }
            set { authPass = value; }
        }
        public string PrivPass
        {
            get { return privPass; }
            set { privPass = value; }
        }
        public string UserName
        {
            get { return username; }
            set { username = value; }
        }

        /// <summary>
        /// The form is only used by execute, to marshal the re-login dialog onto its thread.
        /// </summary>
        public UpgradePlan(Form parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// Rebuilds the plan from scratch for the given device and archive, and returns true when
        /// at least one step was added. Each protocol value selects at most one of the three
        /// branches below; a protocol matching none leaves the plan empty. For most sections a step
        /// is queued only when the archive has the section and its version, turned into a number by
        /// version_to_uint32, is greater than the matching version the device reports, unless force
        /// is set. Most queued parts are also named in the summary.
        /// </summary>
        public bool develop(ClockConnectionInfo info, BeltaraArchive firmwareSet, bool force = false)
        {
            // Clearing and zeroing here make every call, including the one a REDEVELOP step makes,
            // start from an empty plan.
            Clear();
            totalDataSize = 0;

            // Splits the model into the device type and the per-part version numbers that every
            // comparison below uses.
            ClockConnectionInfo.NewVersionBreakdown reported = new ClockConnectionInfo.NewVersionBreakdown(info.Model);

            target = info;
            this.firmwareSet = firmwareSet;

            // A null or empty name is left out, giving "device (serial)"; a missing serial shows
            // as <NoSerial> in both forms.
            if(target.Name != null && target.Name.Length > 0)
            {
                targetDescription =
                        String.Format("{0} ({1}/{2})", reported.device,
                                                       target.Name,
                                                       target.ModuleSerial ?? "<NoSerial>");
            }
            else
            {
                targetDescription =
                        String.Format("{0} ({1})", reported.device,
                                                   target.ModuleSerial ?? "<NoSerial>");
            }



            // Collects the summary. In the RCM branch its length also records whether anything has
            // been queued yet.
            StringBuilder newVersionsBldr = new StringBuilder();
            BeltaraArchive.Section firmware;


            // RCM
            if(info.Protocol == 128)
            {
                uint fileVer;

                firmware = firmwareSet.Get(26);  // RCM tester
                if(firmware != null)
                {
                    // The tester image is compared with the reported network version and goes to
                    // the "full" destination.
                    fileVer = ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(firmware.version);
                    if(force || fileVer > reported.netVersion)
                    {
                        newVersionsBldr.AppendFormat("{0}Tester v{1}",
                                                     this.Count > 0 ? ", " : "",
                                                     firmware.version);
                        this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE,
                                                 "Upgrade tester",
                                                 "full",
                                                 firmware.data));
                        this.totalDataSize += firmware.data.Length;
                    }
                }

                // Mainline and loader are only considered when the tester was not queued, so an
                // RCM plan holds either the tester image or any of mainline and loader, never
                // both.
                if(newVersionsBldr.Length == 0)
                {
                    firmware = firmwareSet.Get(25); // RCM mainline
                    if(firmware != null)
                    {
                        fileVer = ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(firmware.version);
                        // Mainline is compared with the network version like the tester; the
                        // loader below uses the loader version instead.
                        if(force || fileVer > reported.netVersion)
                        {
                            newVersionsBldr.AppendFormat("{0}Tester v{1}",
                                                         this.Count > 0 ? ", " : "",
                                                         firmware.version);
                            this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE,
                                                     "Upgrade tester",
                                                     "mainline",
                                                     firmware.data));
                            this.totalDataSize += firmware.data.Length;
                        }
                    }
                    firmware = firmwareSet.Get(24); // RCM loader
                    if(firmware != null)
                    {
                        fileVer = ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(firmware.version);
                        if(force || fileVer > reported.loaderVersion)
                        {
                            newVersionsBldr.AppendFormat("{0}Loader v{1}",
                                                         this.Count > 0 ? ", " : "",
                                                         firmware.version);
                            this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE,
                                                     "Upgrade loader",
                                                     "loader",
                                                     firmware.data));
                            this.totalDataSize += firmware.data.Length;
                        }
                    }
                }

                // One reboot ends the RCM plan when anything was queued; nothing follows it in
                // this branch.
                if(newVersionsBldr.Length > 0)
                    this.Add(new UpgradeStep(UpgradeStep.Action.REBOOT, "Reboot", null, null));

            }


            // TCG / MPH / SPI
            if(info.Protocol == 4 || info.Protocol == 8 || info.Protocol == 32 || info.Protocol == 64)
            {
                uint fileVer;
                uint currentVer;

                // network module
                uint netVer = reported.netVersion;
                // Section 5 is the network loader, sent to "loader".
                firmware = firmwareSet.Get(5);
                if(firmware != null)
                {
                    // currentVer stays 0 for protocols 4 and 32, so any loader file whose value is
                    // above zero is queued for them.
                    currentVer = 0;
                    fileVer = ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(firmware.version);
                    // When bits 16 to 23 of the file value are non-zero, the value compared is
                    // replaced by 0x01000000. For example 0x01020000 has 0x02 there and becomes
                    // 0x01000000, while 0x03000000 has 0 there and is kept.
                    if(((fileVer >> 16) & 0xff) > 0)
                    {
                        fileVer = 0x01000000;
                    }

                    // Protocol 64 compares with the reported network version directly. Protocol 8
                    // maps the reported network version onto a level from 0 to 0x05000000 by the
                    // thresholds below, and the file is queued only when its value is above that
                    // level. For example, a reported version from 35717120 to 35782655 gives
                    // 0x02000000, so a file value of 0x01000000 is skipped.
                    if(info.Protocol == 64)
                        currentVer = reported.netVersion;
                    else if(info.Protocol == 8)
                    {
                        // minimum required versions
                        if(reported.netVersion < 35586048)
                            currentVer = 0;
                        else if(reported.netVersion < 35717120)
                            currentVer = 0x01000000;
                        else if(reported.netVersion < 35782656)
                            currentVer = 0x02000000;
                        else if(reported.netVersion < 36135427)
                            currentVer = 0x03000000;
                        else if(reported.netVersion < 36135430)
                            currentVer = 0x04000000;
                        else
                            currentVer = 0x05000000;
                    }

                    if(force || fileVer > currentVer)
                    {
                        newVersionsBldr.AppendFormat("Loader v{0}", firmware.version);
                        if(firmware != null)
                        {
                            this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE,
                                                     "Upgrade network loader",
                                                     "loader",
                                                     firmware.data));

                            this.totalDataSize += firmware.data.Length;
                        }
                    }
                }

                // The network module in section 3 is queued when forced, when the protocol is 64,
                // when it is newer, or when the plan already has a step. Here an earlier step can
                // only be the loader above, so whenever the loader was queued, an available module
                // is queued too.
                firmware = firmwareSet.Get(3);
                if(firmware != null)
                {
                    fileVer = ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(firmware.version);

                    if(force || this.Count > 0 || info.Protocol == 64 || fileVer > reported.netVersion)
                    {
                        // netVer starts as the reported network version and takes the file's value
                        // once the module is queued, so the clock check below sees the version the
                        // device will have after the upgrade.
                        netVer = fileVer;
                        newVersionsBldr.AppendFormat("{0}Net Module v{1}",
                                                     this.Count > 0 ? ", " : "",
                                                     firmware.version);
                        this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE,
                                                 "Upgrade network module",
                                                 "rcm",
                                                 firmware.data));

                        this.totalDataSize += firmware.data.Length;
                    }
                }


                // clock
                if(reported.hostVerString != null &&
                   ((info.Model.ToUpper().Contains("TCG") && netVer > 35127296 && reported.subDevice == 0) || reported.hostVerString[0] == 'G'))
                {
                    // This is reached when the host version string exists and either the model
                    // contains TCG in any letter case with the planned network version above
                    // 35127296 and subDevice 0, or the host string begins with 'G'. combo is the
                    // image to send and preSectionLength the byte count added to the total. The
                    // first character of the host string picks which archive sections form it.
                    BeltaraArchive.Section clockFirmware = null, loaderFirmware;
                    int preSectionLength = 0;
                    byte[] combo = null;
                    string clockVersion = "";

                    switch(reported.hostVerString[0])
                    {
                        // 'E' takes clock section 13 and loader section 16 with no version check,
                        // so they are sent whenever either exists. combine_tcg_firmware receives
                        // the loader first and the clock second, with null for a missing one. The
                        // summary version and counted length come from the clock section when
                        // present, otherwise from the loader.
                        case 'E':
                            clockFirmware = firmwareSet.Get(13);
                            loaderFirmware = firmwareSet.Get(16);
                            if(clockFirmware != null || loaderFirmware != null)
                            {
                                if(clockFirmware != null)
                                {
                                    clockVersion = clockFirmware.version;
                                    preSectionLength = clockFirmware.data.Length;
                                }
                                else
                                {
                                    clockVersion = loaderFirmware.version;
                                    preSectionLength = loaderFirmware.data.Length;
                                }
                                combo = ClockConnectionRCM.combine_tcg_firmware(loaderFirmware != null ? loaderFirmware.data : null,
                                                                                         clockFirmware != null ? clockFirmware.data : null);
                            }
                            break;
                        // 'F' sends section 14 unchanged, and only when it is newer than the host
                        // version or forced.
                        case 'F':
                            clockFirmware = firmwareSet.Get(14);
                            if(clockFirmware != null)
                            {
                                if(force || ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(clockFirmware.version) > reported.hostVersion)
                                {
                                    clockVersion = clockFirmware.version;
                                    preSectionLength = clockFirmware.data.Length;
                                    combo = clockFirmware.data;
                                }
                            }
                            break;
                        // 'G' hosts are handled with no version comparison. A second character '1'
                        // defers to the first character of the loader string: 'F' sends section 14
                        // unchanged and 'E' wraps section 16 as the loader part of a combined
                        // image. A second character '0' wraps section 13 as the clock part. Any
                        // other combination leaves combo null and queues nothing.
                        case 'G':
                            if(reported.hostVerString[1] == '1')
                            {
                                if(reported.ldrVerString != null)
                                {
                                    if (reported.ldrVerString.First() == 'F')
                                    {
                                        clockFirmware = firmwareSet.Get(14);
                                        if (clockFirmware != null)
                                        {
                                            clockVersion = clockFirmware.version;
                                            preSectionLength = clockFirmware.data.Length;
                                            combo = clockFirmware.data;
                                        }
                                    }
                                    else if(reported.ldrVerString.First() == 'E')
                                    {
                                        clockFirmware = firmwareSet.Get(16);
                                        if (clockFirmware != null)
                                        {
                                            clockVersion = clockFirmware.version;
                                            preSectionLength = clockFirmware.data.Length;
                                            combo = ClockConnectionRCM.combine_tcg_firmware(clockFirmware.data, null);
                                        }
                                    }
                                }
                            }
                            else if(reported.hostVerString[1] == '0')
                            {
                                clockFirmware = firmwareSet.Get(13);
                                if(clockFirmware != null)
                                {
                                    clockVersion = clockFirmware.version;
                                    preSectionLength = clockFirmware.data.Length;
                                    combo = ClockConnectionRCM.combine_tcg_firmware(null, clockFirmware.data);
                                }
                            }
                            break;
                    }

                    // The clock step, and the pause before it, are only added when one of the
                    // cases produced an image. execute reads the "3000" as milliseconds.
                    if(combo != null)
                    {
                        // wait for loader to boot us into spi mode (NEP installer also does this for us ... an extra 3s is not a biggie)
                        if (this.Count > 0)
                            this.Add(new UpgradeStep(UpgradeStep.Action.PAUSE, "Prepare clock upgrade", "3000", null));

                        newVersionsBldr.AppendFormat("{0}Clock v{1}",
                                                     this.Count > 0 ? ", " : "",
                                                     clockVersion);
                        this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE,
                                                 "Upgrade clock.",
                                                 "tcg",
                                                 combo));

                        // Only the chosen section's length is counted toward the total, not the
                        // length of the combined image that is sent.
                        this.totalDataSize += preSectionLength;
                    }
                }
            }

            // Gibraltar
            if(info.Protocol == 2 || info.Protocol == 16)
            {
                // Devices whose type name contains TCG, or that report a subDevice above 0, take
                // the staged path below; every other device goes to the per-model path in the else
                // branch. isTcg holds only for a TCG device with subDevice 0, and it gates the
                // clock, receiver and oscillator stages.
                if(reported.device.ToString().Contains("TCG") || reported.subDevice > 0)
                {
                    bool isTcg = reported.device.ToString().Contains("TCG") && reported.subDevice == 0;
                    uint targetVer;

                    // pre-NTP
                    targetVer = reported.netVersion;
                    // Below 50426368 the device first gets section 15, sent with no version check
                    // and followed at once by a reboot. targetVer then takes the file's value, so
                    // the later checks treat the device as already moved on. If section 15 is
                    // missing, targetVer stays low and nothing else in this path is queued.
                    if(targetVer < 50426368)
                    {
                        firmware = firmwareSet.Get(15); // special initial embedded net update
                        if(firmware != null)
                        {
                            uint fileVer = ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(firmware.version);
                            newVersionsBldr.AppendFormat("{0}Net v{1}",
                                                         this.Count > 0 ? ", " : "",
                                                         firmware.version);

                            // upgrade net must be followed by reboot
                            this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE,
                                                     "Upgrade network module",
                                                     "upgrade",
                                                     firmware.data));

                            this.Add(new UpgradeStep(UpgradeStep.Action.REBOOT,
                                                     "Upgrade network module (reboot)",
                                                     null,
                                                     null));
                            targetVer = fileVer;
                            totalDataSize += firmware.data.Length;
                        }
                    }

                    // TCG500/CM500
                    if(targetVer >= 50426368)
                    {
                        // Counts sends that still need a reboot to take effect. Each later stage
                        // adds a pause or reboot when the count is above zero, and some stages
                        // clear it.
                        int deferredNeedReboot = 0;

                        // Section 6 goes to spi_scratch and is compared with the reported network
                        // version, not with targetVer.
                        firmware = firmwareSet.Get(6);
                        if(firmware != null)
                        {
                            uint fileVer = ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(firmware.version);
                            if(force || fileVer > reported.netVersion)
                            {
                                newVersionsBldr.AppendFormat("{0}Net v{1}",
                                                             this.Count > 0 ? ", " : "",
                                                             firmware.version);
                                this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE,
                                                         "Upgrade primary network module",
                                                         "spi_scratch",
                                                         firmware.data));

                                totalDataSize += firmware.data.Length;
                                deferredNeedReboot++;

                                // TCG devices whose type name also contains MPH, at targetVer
                                // 51183616 or later, get the same image sent to a second
                                // destination as a TRY_FILE step, so a failure there does not stop
                                // the upgrade. Its bytes are counted a second time.
                                if (isTcg && reported.device.ToString().Contains("MPH") && targetVer >= 51183616)
                                {
                                    this.Add(new UpgradeStep(UpgradeStep.Action.TRY_FILE,
                                                             "Upgrade secondary network module",
                                                             "rcm_upgrade",
                                                             firmware.data));
                                    totalDataSize += firmware.data.Length;
                                    deferredNeedReboot++;
                                    
                                }
                            }
                        }
                        // The loader stage needs targetVer of 51052544 or more. The pause is added
                        // whenever earlier sends are pending, even if the loader then turns out
                        // not to be newer.
                        firmware = firmwareSet.Get(8);
                        if(targetVer >= 51052544 && firmware != null)
                        {
                            if (deferredNeedReboot > 0)
                                this.Add(new UpgradeStep(UpgradeStep.Action.PAUSE, "Prepare loader upgrade", "3000", null));
                            uint fileVer = ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(firmware.version);
                            if(force || fileVer > reported.loaderVersion)
                            {
                                newVersionsBldr.AppendFormat("{0}Loader v{1}",
                                                             this.Count > 0 ? ", " : "",
                                                             firmware.version);

                                this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE,
                                                         "Upgrade primary loader",
                                                         "loader_upgrade",
                                                         firmware.data));

                                totalDataSize += firmware.data.Length;
                                deferredNeedReboot++;

                                if (isTcg && reported.device.ToString().Contains("MPH") && targetVer >= 51183616)
                                {
                                    this.Add(new UpgradeStep(UpgradeStep.Action.TRY_FILE,
                                                             "Upgrade secondary loader",
                                                             "rcm_loader_upgrade",
                                                             firmware.data));
                                    totalDataSize += firmware.data.Length;
                                    deferredNeedReboot++;
                                }
                            }
                        }
                        // For TCG devices the pending net and loader sends are rebooted here with
                        // a boot delay of "10", which execute passes to discovery in place of its
                        // default of 4. The counter is then cleared for the clock stage.
                        if(isTcg) // these aren't supported on non-TCG nets, so don't waste time on them
                        {
                            if(deferredNeedReboot > 0)
                                this.Add(new UpgradeStep(UpgradeStep.Action.REBOOT, "Reboot", "10", null));

                            deferredNeedReboot = 0;

                            // Clock section 7 goes to tcg_upgrade and is compared with the
                            // reported host version.
                            firmware = firmwareSet.Get(7);
                            if(firmware != null)
                            {
                                if(deferredNeedReboot > 0)
                                    this.Add(new UpgradeStep(UpgradeStep.Action.PAUSE, "Prepare clock upgrade", "3000", null));
                                uint fileVer = ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(firmware.version);
                                if(force || fileVer > reported.hostVersion)
                                {
                                    newVersionsBldr.AppendFormat("{0}Clock v{1}",
                                                                 this.Count > 0 ? ", " : "",
                                                                 firmware.version);

                                    this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE,
                                                             "Upgrade clock",
                                                             "tcg_upgrade",
                                                             firmware.data));

                                    totalDataSize += firmware.data.Length;
                                    deferredNeedReboot++;
                                }
                            }
                            firmware = null;
                            // The top byte of gpsVersion, read as a character, picks the receiver
                            // section: 'a' gives 9, 'b' gives 17 and 'c' gives 18. Any other value
                            // queues no receiver step.
                            char characterization = (char)(reported.gpsVersion >> 24);
                            switch(characterization)
                            {
                                case 'a': firmware = firmwareSet.Get(9);
                                    break;
                                case 'b': firmware = firmwareSet.Get(17);
                                    break;
                                case 'c': firmware = firmwareSet.Get(18);
                                    break;
                            }
                            if(firmware != null)
                            {
                                uint fileVer = ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(firmware.version);
                                if(force || fileVer > reported.gpsVersion)
                                {
                                    // A pending clock send is rebooted before the receiver. The
                                    // receiver send does not raise the count, so no reboot is
                                    // added after it in this path.
                                    if(deferredNeedReboot > 0)
                                        this.Add(new UpgradeStep(UpgradeStep.Action.REBOOT, "Reboot", null, null));

                                    deferredNeedReboot = 0;

                                    newVersionsBldr.AppendFormat("{0}Rx v{1}",
                                                                 this.Count > 0 ? ", " : "",
                                                                 firmware.version);

                                    this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE,
                                                             "Upgrade Receiver",
                                                             "gps_upgrade",
                                                             firmware.data));

                                    totalDataSize += firmware.data.Length;
                                }
                            }
                            if(reported.oscVerString != null) // if this is not a legacy clock
                            {
                                firmware = firmwareSet.Get(20); // osc
                                if(firmware != null)
                                {
                                    uint fileVer = ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(firmware.version);
                                    if(force || fileVer > reported.oscillatorVersion)
                                    {
                                        // When a clock send is still pending, the oscillator waits
                                        // for a reboot and a 15000 ms pause. It uses the same
                                        // gps_upgrade destination as the receiver.
                                        if(deferredNeedReboot > 0)
                                        {
                                            this.Add(new UpgradeStep(UpgradeStep.Action.REBOOT, "Reboot", null, null));
                                            this.Add(new UpgradeStep(UpgradeStep.Action.PAUSE, "Prepare for oscillator upgrade", "15000", null));
                                        }

                                        deferredNeedReboot = 0;

                                        newVersionsBldr.AppendFormat("{0}Osc v{1}",
                                                                     this.Count > 0 ? ", " : "",
                                                                     firmware.version);

                                        this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE,
                                                                 "Upgrade Oscillator Module",
                                                                 "gps_upgrade",
                                                                 firmware.data));

                                        totalDataSize += firmware.data.Length;
                                    }
                                }
                            }
                        }
                        // Catches sends still waiting for a reboot. For non-TCG devices these are
                        // the net and loader sends; for TCG devices it is a clock send that no
                        // receiver or oscillator stage followed. Example: on a TCG device where
                        // only the clock is newer, the plan ends with the clock send, then this
                        // reboot.
                        if(deferredNeedReboot > 0)
                            this.Add(new UpgradeStep(UpgradeStep.Action.REBOOT, "Reboot", null, null));
                        deferredNeedReboot = 0;
                    }
                }
                else
                {
                    // This per-model path is for devices that are neither TCG nor report a
                    // subDevice. The clock section depends on the model; CM300 and models not
                    // listed get none.
                    firmware = null;
                    switch(reported.device)
                    {
                        case ClockConnectionInfo.ModelType.NTS02E:
                        case ClockConnectionInfo.ModelType.NTS03E:
                        case ClockConnectionInfo.ModelType.OSA52:
                            firmware = firmwareSet.Get(12);
                            break;
                        case ClockConnectionInfo.ModelType.MULTISYNC:
                            firmware = firmwareSet.Get(11);
                            break;
                        case ClockConnectionInfo.ModelType.TTM01G:
                        case ClockConnectionInfo.ModelType.PTP_TRANSLATOR:
                            firmware = firmwareSet.Get(19);
                            break;
                        case ClockConnectionInfo.ModelType.PRPTP:
                            firmware = firmwareSet.Get(22);
                            break;
                        case ClockConnectionInfo.ModelType.CM300:
                            firmware = null;
                            break;
                    }

                    if(firmware != null)
                    {
                        uint fileVer = ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(firmware.version);
                        // The clock here is compared with the network version and sent to
                        // spi_scratch.
                        if(force || fileVer > reported.netVersion)
                        {
                            newVersionsBldr.AppendFormat("{0}Clock v{1}",
                                                         this.Count > 0 ? ", " : "",
                                                         firmware.version);

                            this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE,
                                                     "Upgrade clock",
                                                     "spi_scratch",
                                                     firmware.data));
                            totalDataSize += firmware.data.Length;
                        }
                    }

                    // TCG500 & CM500 need network loader update too
                    if(reported.device.ToString().Contains("NTS"))
                    {
                        // Models whose type name contains NTS also get section 6, sent to
                        // rcm_upgrade.
                        firmware = firmwareSet.Get(6); // embedded net
                        if(firmware != null)
                        {
                            uint fileVer = ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(firmware.version);
                            if(force || fileVer > reported.netVersion)
                            {
                                newVersionsBldr.AppendFormat("{0}Net v{1}",
                                                             this.Count > 0 ? ", " : "",
                                                             firmware.version);
                                this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE,
                                                         "Upgrade network module",
                                                         "rcm_upgrade",
                                                         firmware.data));
                                totalDataSize += firmware.data.Length;
                            }
                        }
                    }

                    // PRPTP takes its loader from section 23, and every other model takes it from
                    // section 8.
                    if(reported.device == ClockConnectionInfo.ModelType.PRPTP)
                    {
                        firmware = firmwareSet.Get(23); // networking loader
                    }
                    else
                    {
                        firmware = firmwareSet.Get(8); // embedded loader
                    }

                    if(firmware != null)
                    {
                        uint fileVer = ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(firmware.version);
                        if(force || fileVer > reported.loaderVersion)
                        {
                            newVersionsBldr.AppendFormat("{0}Loader v{1}",
                                                            this.Count > 0 ? ", " : "",
                                                            firmware.version);

                            this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE,
                                                        "Upgrade loader",
                                                        "loader_upgrade",
                                                        firmware.data));
                            totalDataSize += firmware.data.Length;

                            // TCG500/CM500 also require this in some configuration or another
                            if(reported.device.ToString().Contains("NTS") && reported.netVersion > 51052544)
                            {
                                // For NTS models with a network version above 51052544, the same
                                // loader image is sent a second time to rcm_loader_upgrade and
                                // counted again.
                                this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE,
                                                            "Upgrade loader (RCM)",
                                                            "rcm_loader_upgrade",
                                                            firmware.data));
                                totalDataSize += firmware.data.Length;
                            }
                        }
                    }

                    if(reported.device == ClockConnectionInfo.ModelType.PRPTP)
                    {
                        // need to upgrade net core
                        firmware = firmwareSet.Get(21); // net core
                        if(firmware != null)
                        {
                            uint fileVer = ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(firmware.version);
                            // The net core is compared with the reported fpga version and sent to
                            // "fpga".
                            if(force || fileVer > reported.fpgaVersion)
                            {
                                newVersionsBldr.AppendFormat("{0}NetCore v{1}",
                                                                this.Count > 0 ? ", " : "",
                                                                firmware.version);

                                this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE,
                                                            "Upgrade NetCore",
                                                            "fpga",
                                                            firmware.data));
                                totalDataSize += firmware.data.Length;
                            }
                        }
                    }

                    // totalDataSize was zeroed at the start of develop, and only this path adds to
                    // it in this call, so a reboot is added when any send above was queued.
                    if(totalDataSize > 0)
                        this.Add(new UpgradeStep(UpgradeStep.Action.REBOOT, "Reboot", null, null));

                    firmware = null;
                    // The receiver is chosen the same way as in the staged path, but here it comes
                    // after the reboot and has no reboot of its own.
                    char characterization = (char)(reported.gpsVersion >> 24);
                    switch(characterization)
                    {
                        case 'a': firmware = firmwareSet.Get(9);
                            break;
                        case 'b': firmware = firmwareSet.Get(17);
                            break;
                        case 'c': firmware = firmwareSet.Get(18);
                            break;
                    }

                    if(firmware != null)
                    {
                        uint fileVer = ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(firmware.version);
                        if(force || fileVer > reported.gpsVersion)
                        {
                            newVersionsBldr.AppendFormat("{0}Rx v{1}",
                                                            this.Count > 0 ? ", " : "",
                                                            firmware.version);

                            this.Add(new UpgradeStep(UpgradeStep.Action.SEND_FILE,
                                                        "Upgrade Receiver",
                                                        "gps_upgrade",
                                                        firmware.data));
                            totalDataSize += firmware.data.Length;
                        }
                    }
                }
            }

            newVersions = newVersionsBldr.ToString();
            // A non-empty plan is the only success signal. The caller gets false when every part
            // is current or the protocol matched no branch.
            return Count > 0;
        }

        // returns true when successful, false otherwise
        public bool execute(ClockConnection conn, string username, frmUpgradeStatus status, CancellationToken ct)
        {
            // Runs the steps in order over conn, passing ct to every call that takes it. Each pass
            // of the outer loop restarts at step 0. done is set false only when a REDEVELOP step
            // rebuilt a non-empty plan, which starts another pass; any failure sets error and ends
            // both loops. The method returns true unless a step failed or was cancelled, and
            // username is what the login form gets after a reboot.
            bool done = false;
            bool error = false;

            while(!done && !error)
            {
                // The summary and total are refreshed each pass because a rebuilt plan may have
                // changed them.
                status.update(newVersions, totalDataSize);
                done = true;
                // i only advances after a step finishes, so a retried send runs the same step
                // again. retries is shared across steps but reset after each completed send.
                int i = 0, retries = 0;
                while(i < this.Count)
                {
                    UpgradeStep step = this[i];

                    // Each step opens a section on the status form sized by its payload, or 0 when
                    // it has none.
                    if(step.description != null)
                        status.section(step.description, step.payload != null ? step.payload.Length : 0);
                    else
                        status.section("Working...", step.payload != null ? step.payload.Length : 0);

                    // A REDEVELOP step replaces the whole list, so the inner loop is left at once.
                    // If develop finds nothing to do, done stays true and execute ends as
                    // successful.
                    if(step.action == UpgradeStep.Action.REDEVELOP)
                    {
                        if(!develop(conn.connectionInfo, firmwareSet))
                            break;
                        done = false;
                        break;
                    }

                    switch(step.action)
                    {
                        case UpgradeStep.Action.SEND_FILE:
                        case UpgradeStep.Action.TRY_FILE:
                            Result res;
                            // PutFile is waited on by blocking on Result. A TRY_FILE step counts
                            // as done whatever the result, including a cancellation.
                            if((res = conn.PutFile(step.filename, step.payload, status.on_progress, ct).Result) == Result.SUCCESS || step.action == UpgradeStep.Action.TRY_FILE)
                            {
                                retries = 0;
                                status.section_done();
                            }
                            else if(res == Result.CANCELLED)
                            {
                                error = true;
                                status.status(false, "Upgrade cancelled.");
                            }
                            else if(++retries == 3 || conn is ClockConnectionRCM || conn is ClockConnectionIRIGB) // this probably won't resolve the issue
                            {
                                // A failed send is retried until the third consecutive failure,
                                // except on RCM and IRIGB connections, where the first failure
                                // ends the upgrade. Example: failures on the first two tries set
                                // retries to 1 and then 2 and repeat the step; a third failure
                                // makes it 3 and stops.
                                error = true;
                                status.status(false, "Upgrade failed.");
                            }
                            else
                            {
                                Console.WriteLine("retry file {0}", retries);
                                // continue skips the i++ below, so the same step is sent again.
                                continue;
                            }
                            break;
                        case UpgradeStep.Action.PAUSE:
                            {
                                int pause;
                                // PAUSE reads its milliseconds from filename; a missing or
                                // unparsable value waits 1000 ms.
                                if(!int.TryParse(step.filename, out pause)) // ignore errors
                                    pause = 1000;
                                System.Threading.Thread.Sleep(pause);
                                break;
                            }
                        case UpgradeStep.Action.REBOOT:
                            // IRIGB connections get a cold reboot with no reconnect or login, and
                            // only a cancelled result counts as an error there.
                            if(conn is ClockConnectionIRIGB) // cannot perform network restart on 1588 card alone, but can perform "cold"
                            {
                                if(conn.Reboot(RebootLevel.COLD, ct).Result == Result.CANCELLED)
                                {
                                    error = true;
                                    status.status(false, "Operation cancelled.");
                                }
                            }
                            else
                            {
                                // disconnect and wait for clock to go down, then reconnect
                                ClockConnectionInfo newInfo = null;
                                // Any other connection is told to restart by setting
                                // system.restart to 255 and is then closed. filename may carry the
                                // delay passed to discovery, which is 4 when it is absent or
                                // unparsable.
                                KAV.KavSet delta = new KAV.KavSet();
                                int bootDelay;
                                if(step.filename == null || !int.TryParse(step.filename, out bootDelay))
                                    bootDelay = 4;
                                delta.Set("system.restart", 255);
                                conn.Set(delta, ct).Wait();
                                conn.Close(ct).Wait();

                                // Cancellation is checked only after the restart request and
                                // close, so both calls run once a reboot step starts.
                                if(ct.IsCancellationRequested)
                                {
                                    error = true;
                                    status.status(false, "Operation cancelled.");
                                }
                                else
                                {
                                    // A fixed 3500 ms wait before looking for the device again.
                                    System.Threading.Thread.Sleep(3500);

                                    string addr = null;
                                    // Without protocol bit 2, discovery runs with protocol 255 and
                                    // no address.
                                    byte protocol = 255;

                                    if((conn.connectionInfo.Protocol & 2/*SSH*/) > 0) // there's always one in an upgrade situation
                                    {
                                        addr = conn.connectionInfo.RemoteAddress;
                                        protocol = conn.connectionInfo.Protocol;

                                        // With that bit set, the serial port at the remote address
                                        // must come back within the 10000 limit, or the step
                                        // fails, reporting cancellation if ct caused it. The break
                                        // leaves the switch, and the error check after it stops
                                        // the plan.
                                        if(!ClockDiscovery.AwaitSerialPort(addr, 10000, ct).Result)
                                        {
                                            error = true;
                                            if(!ct.IsCancellationRequested)
                                                status.status(false, "Unable to reconnect.");
                                            else
                                                status.status(false, "Operation cancelled.");
                                            break;
                                        }
                                    }

                                    // don't bother with the closure stuff used in discovery: broadcast is not
                                    // reliable enough, so we might get multiple callbacks and just override variable value
                                    ClockDiscovery discovery = new ClockDiscovery();
                                    // The callback keeps the discovered device that compares equal
                                    // to the current connection info and returns true for it; any
                                    // other reply is ignored. newInfo stays null when no matching
                                    // device answered.
                                    discovery.FindClocks(protocol, addr, 5000, bootDelay, delegate(ClockConnectionInfo x)
                                    {
                                        if(x.CompareTo(conn.connectionInfo) == 0)
                                        {
                                            newInfo = x;
                                            return true;
                                        }
                                        return false;
                                    }, ct).Wait();

                                    // A missing match is checked before cancellation, and both
                                    // come before reopening.
                                    if(newInfo == null)
                                    {
                                        error = true;
                                        status.status(false, "Unable to reconnect to clock.");
                                    }
                                    else if(ct.IsCancellationRequested)
                                    {
                                        error = true;
                                        status.status(false, "Operation cancelled.");
                                    }
                                    else
                                    {
                                        // The connection is reopened with the info returned by
                                        // discovery rather than the old info.
                                        conn.Open(newInfo);

                                        // time to log back in
                                        DialogResult loginResult = DialogResult.No;
                                        // Invoke runs the dialog on the parent form's thread and
                                        // blocks until it closes, so loginResult is set before the
                                        // check below. The form gets the username passed to
                                        // execute and the stored passwords, has tryRelogin set,
                                        // and is owned by the status form.
                                        parent.Invoke(new MethodInvoker(delegate()
                                        {
                                            frmLogin loginForm = new frmLogin(conn);
                                            loginForm.username = username;
                                            loginForm.authPass = authPass;
                                            loginForm.privPass = privPass;
                                            loginForm.tryRelogin = true;

                                            loginResult = loginForm.ShowDialog(status);
                                        }));

                                        // Any result but OK ends the upgrade.
                                        if(loginResult != DialogResult.OK)
                                        {
                                            error = true;
                                            status.status(false, "Unable to re-login.");
                                        }
                                    }
                                }
                            }
                            break;
                    }

                    // Any error stops the step loop, and the outer loop then ends too.
                    if(error)
                        break;
                    i++;
                }
            }

            // The result is logged in every case, but the success message only shows when no step
            // set error; every failure path has already shown its own message.
            status.logResult(!error);

            if(!error)
                status.status(false, "Upgrade successful.");

            return !error;
        } // execute
    }
}
