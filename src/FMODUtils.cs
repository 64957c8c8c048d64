/*
 * Static helpers over FMOD's low-level and Studio handles. They count real and virtual channels
 * under an event instance and find parameters or DSPs by name or type. They also walk
 * channel-group trees upward to build slash-separated paths or downward to build debug text, and
 * wire an event instance's first DSP into another DSP. Most helpers first fetch a channel group
 * from an event instance or bus, then scan its DSP chain by index. Results go through
 * AudioSystem.Check or CheckError with a Unity object as context, and several helpers flush Studio
 * commands before reading a group.
 */
using UnityEngine;
using System;

public static class FMODUtils
{
    public static void GetVirtualizationInfo(FMOD.Studio.EventInstance inst, out int channelCountReal, out int channelCountVirtual)
    {
        // Both counts stay -1 when the instance has no channel group, so callers can tell that
        // case apart from a group with zero channels.
        channelCountReal = -1;
        channelCountVirtual = -1;
        // GetChannelGroup
        FMOD.ChannelGroup group;
        var ret = inst.getChannelGroup(out group);
        if (ret == FMOD.RESULT.OK)
        {
            // The recursion only increments, so counting starts from 0 once the group is had.
            channelCountReal = 0;
            channelCountVirtual = 0;
            GetVirtualizationInfoRecursive(group, ref channelCountReal, ref channelCountVirtual);
        }
    }

    /// <summary>
    /// Works depth-first: every sub-group is counted before this group's own channels, and the
    /// totals build up in the ref arguments. A call that AudioSystem.Check rejects skips only that
    /// branch, so the counts can be partial. Example: one sub-group holding 2 real channels, plus 1
    /// virtual channel in this group, adds 2 to the real count and 1 to the virtual count.
    /// </summary>
    public static void GetVirtualizationInfoRecursive(FMOD.ChannelGroup group, ref int channelCountReal, ref int channelCountVirtual)
    {
        int groupCount;
        int channelCount;
        int i;

        if (AudioSystem.Check(group.getNumGroups(out groupCount)))
        {
            for (i = 0; i < groupCount; ++i)
            {
                FMOD.ChannelGroup subGroup;
                if (AudioSystem.Check(group.getGroup(i, out subGroup)))
                {
                    GetVirtualizationInfoRecursive(subGroup, ref channelCountReal, ref channelCountVirtual);
                }
            }
        }

        if (AudioSystem.Check(group.getNumChannels(out channelCount)))
        {
            for (i = 0; i < channelCount; ++i)
            {
                FMOD.Channel channel;
                bool isVirtual;
                if (AudioSystem.Check(group.getChannel(i, out channel)))
                {
                    if (AudioSystem.Check(channel.isVirtual(out isVirtual)))
                    {
                        if (isVirtual)
                        {
                            ++channelCountVirtual;
                        }
                        else
                        {
                            ++channelCountReal;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the index of the first parameter description whose name equals paramName exactly,
    /// with case counting. Returns -1 when nothing matches or the event has no parameters.
    /// </summary>
    public static int GetParameterIdx(FMOD.Studio.EventDescription evtDesc, string paramName)
    {
        int count;
        evtDesc.getParameterDescriptionCount(out count);
        for (int i = 0; i < count; ++i)
        {
            FMOD.Studio.PARAMETER_DESCRIPTION desc;
            evtDesc.getParameterDescriptionByIndex(i, out desc);
            if (desc.name == paramName)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Creates a mixer DSP through AudioSystem and adds it at position count-1 of the group's
    /// chain. With 3 DSPs already present, it is added at index 2.
    /// </summary>
    public static FMOD.DSP InsertMixerDSPInChannelGroup(FMOD.ChannelGroup group, UnityEngine.Object context)
    {
        var mixerDSP = AudioSystem.instance.CreateDSP(FMOD.DSP_TYPE.MIXER, context);

        int numDspChain = -1;
        AudioSystem.CheckError(group.getNumDSPs(out numDspChain), context);
        AudioSystem.CheckError(group.addDSP(numDspChain - 1, mixerDSP), context);

        return mixerDSP;
    }

    public static FMOD.ChannelGroup GetBusChannelGroup(FMOD.Studio.Bus bus, UnityEngine.Object context)
    {
        // lockChannelGroup is a buffered Studio command, so the flush between it and
        // getChannelGroup gives the bus's channel group time to exist before it is read.
        AudioSystem.CheckError(bus.lockChannelGroup(), context);
        AudioSystem.instance.FlushCommands(context);
        FMOD.ChannelGroup channelGroup;
        AudioSystem.CheckError(bus.getChannelGroup(out channelGroup), context);
        return channelGroup;
    }

    /// <summary>
    /// Resolves the bus by path, locks and fetches its channel group, and returns the first
    /// transceiver in that group's own chain.
    /// </summary>
    public static bool FindTransceiverOnBus(string busPath, out FMOD.DSP transceiver, UnityEngine.Object context)
    {
        var bus = AudioSystem.instance.GetBus(busPath, context);
        var busChannelGroup = FMODUtils.GetBusChannelGroup(bus, context);
        return FindDSPOnChannelGroup(busChannelGroup, FMOD.DSP_TYPE.TRANSCEIVER, out transceiver, context);
    }

    /// <summary>
    /// Searches only the instance's top channel group, stopping at the first DSP of dspType.
    /// </summary>
    public static bool FindDSPOnEventInstanceMasterBus(FMOD.Studio.EventInstance instance, FMOD.DSP_TYPE dspType, out FMOD.DSP dsp, UnityEngine.Object context)
    {
        FMOD.ChannelGroup instMasterGrp;
        AudioSystem.CheckError(instance.getChannelGroup(out instMasterGrp), context);

        if (FindDSPOnChannelGroup(instMasterGrp, dspType, out dsp, context))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The search climbs instead of descending. It checks the instance's group first, then each
    /// parent in turn for as long as getParentGroup reports OK. It returns the transceiver found
    /// nearest the instance.
    /// </summary>
    public static bool FindTransceiverOnEventInstanceRecursive(FMOD.Studio.EventInstance instance, out FMOD.DSP transceiver, UnityEngine.Object context)
    {
        FMOD.ChannelGroup instMasterGrp;
        AudioSystem.CheckError(instance.getChannelGroup(out instMasterGrp), context);
        string eventPath;
        FMOD.Studio.EventDescription evtDesc = new FMOD.Studio.EventDescription();
        instance.getDescription(out evtDesc);
        evtDesc.getPath(out eventPath);

        do
        {
            string chanGroupPath = FMODUtils.GetChannelGroupPath(instMasterGrp);
            if (FindDSPOnChannelGroup(instMasterGrp, FMOD.DSP_TYPE.TRANSCEIVER, out transceiver, context))
            {
                return true;
            }
        }
        while (instMasterGrp.getParentGroup(out instMasterGrp) == FMOD.RESULT.OK);
        return false;
    }

    /// <summary>
    /// Scans the chain from index 0 and returns true with the first DSP whose type matches.
    /// Otherwise it returns false with dsp left as an empty handle. Sub-groups are not visited.
    /// </summary>
    public static bool FindDSPOnChannelGroup(FMOD.ChannelGroup channelGroup, FMOD.DSP_TYPE dspType, out FMOD.DSP dsp, UnityEngine.Object context)
    {
        bool found = false;

        int numDsps = 0;
        AudioSystem.CheckError(channelGroup.getNumDSPs(out numDsps), context);
        dsp = new FMOD.DSP();


        for (int i = 0; i < numDsps; ++i)
        {
            FMOD.DSP curDsp;
            AudioSystem.CheckError(channelGroup.getDSP(i, out curDsp), context);

            FMOD.DSP_TYPE curDspType;
            AudioSystem.CheckError(curDsp.getType(out curDspType), context);
            if (curDspType == dspType)
            {
                dsp = curDsp;
                found = true;
                break;
            }
        }

        return found;
    }

    /// <summary>
    /// Matches on the name reported by getInfo and only looks at the instance's top channel group,
    /// not its subgroups. dspIdx stays -1 and dsp an empty handle when nothing matches.
    /// </summary>
    public static bool FindDSPOnEventInstance(FMOD.Studio.EventInstance evtInstance, string dspName, out FMOD.DSP dsp, out int dspIdx, UnityEngine.Object context)
    {
        dsp = new FMOD.DSP();

        FMOD.ChannelGroup group;
        AudioSystem.CheckError(evtInstance.getChannelGroup(out group), context);

        dspIdx = -1;
        int numDsps = 0;
        AudioSystem.CheckError(group.getNumDSPs(out numDsps), context);

        for (int i = 0; i < numDsps; ++i)
        {
            AudioSystem.CheckError(group.getDSP(i, out dsp), context);

            string name;
            uint version;
            int channels;
            int configWidth;
            int configHeight;

            dsp.getInfo(out name, out version, out channels, out configWidth, out configHeight);
            if (name == dspName)
            {
                dspIdx = i;
                return true;
            }
        }
        // After the loop, dsp still holds the last DSP inspected, so it is reset to an empty
        // handle before the method reports no match.
        dsp = new FMOD.DSP();
        return false;
    }

    /// <summary>
    /// Does nothing when the instance is invalid or dsp has no handle. Otherwise it adds the DSP at
    /// index 0 of the instance's channel group as a standard input of dsp.
    /// </summary>
    public static void ConnectEventInstanceToDSP(FMOD.Studio.EventInstance evtInstance, FMOD.DSP dsp, UnityEngine.Object context)
    {
        if (!evtInstance.isValid())
            return;
        if (!dsp.hasHandle())
            return;

        // The flush comes first so that a just-started instance's channel group can be fetched.
        AudioSystem.instance.FlushCommands(context);

        FMOD.ChannelGroup group;
        AudioSystem.CheckError(evtInstance.getChannelGroup(out group), context);

        FMOD.DSP targetLocal;
        AudioSystem.CheckError(group.getDSP(0, out targetLocal), context);
        FMOD.DSPConnection dspConn;
        AudioSystem.CheckError(dsp.addInput(targetLocal, out dspConn, FMOD.DSPCONNECTION_TYPE.STANDARD), context);
    }

    /// <summary>
    /// Counterpart to ConnectEventInstanceToDSP. After the same validity check and flush, it
    /// removes the DSP at index 0 from the instance's chain.
    /// </summary>
    public static void DisconnectEventInstanceFromMix(FMOD.Studio.EventInstance evtInstance, UnityEngine.Object context)
    {

        if (!evtInstance.isValid())
            return;

        AudioSystem.instance.FlushCommands(context);

        FMOD.ChannelGroup group;
        AudioSystem.CheckError(evtInstance.getChannelGroup(out group), context);

        FMOD.DSP targetLocal;
        AudioSystem.CheckError(group.getDSP(0, out targetLocal), context);
        AudioSystem.CheckError(group.removeDSP(targetLocal), context);
    }

    /// <summary>
    /// On failure this returns bracketed text with FMOD's error message and does not throw, so the
    /// result can go straight into a log.
    /// </summary>
    public static string GetEventInstanceChannelGroupPath(FMOD.Studio.EventInstance instance, UnityEngine.Object context)
    {
        FMOD.ChannelGroup group;
        var ret = instance.getChannelGroup(out group);
        if (ret == FMOD.RESULT.OK)
            return GetChannelGroupPath(group);
        else
            return string.Format("[GetEventInstanceChannelGroupPath error: {0}]", FMOD.Error.String(ret));
    }

    /// <summary>
    /// Walks from the group up through its parents, adding each name plus '/' to the front of the
    /// path, then drops the trailing slash. Example: 'Reverb' under 'Master' gives 'Reverb/', then
    /// 'Master/Reverb/', and the method returns 'Master/Reverb'. An empty handle returns '[null]'.
    /// </summary>
    public static string GetChannelGroupPath(FMOD.ChannelGroup group)
    {
        if (group.hasHandle())
        {
            string path = string.Empty;
            string groupName;
            do
            {
                group.getName(out groupName, 256);

                path = groupName + '/' + path;
            }
            while (group.getParentGroup(out group) == FMOD.RESULT.OK);
            return path.Substring(0, path.Length -1);
        }

        return "[null]";
    }

    /// <summary>
    /// Recursive debug text. Each group gives a summary line, then one line per DSP with its type,
    /// then its sub-groups' text in order. Names are read with a 20-character limit, so longer
    /// names come back shortened.
    /// </summary>
    public static string GetGroupDetailedInfo(FMOD.ChannelGroup group)
    {
        string info = "";
        int numGroups;
        group.getNumGroups(out numGroups);
        int numDsps;
        group.getNumDSPs(out numDsps);
        int numchan;
        string groupName;
        group.getName(out groupName, 20);
        group.getNumChannels(out numchan);

        info += string.Format("group '{0}': subgroups {1}, DSPs {2}, channels {3}", groupName, numGroups, numDsps, numchan);

        // for test: use getNumDSPs in the channel API
        int i;
        int numDSPs;
        FMOD.Channel chan;
        for (i = 0; i < numchan; ++i)
        {
            group.getChannel(i, out chan);
            chan.getNumDSPs(out numDSPs);
        }

        for (i = 0; i < numDsps; ++i)
        {
            FMOD.DSP dsp;
            group.getDSP(i, out dsp);

            FMOD.DSP_TYPE dspType;
            dsp.getType(out dspType);

            info += string.Format("\nDSP {0} '{1}'", i, dspType);
        }

        for (i = 0; i < numGroups; ++i)
        {
            FMOD.ChannelGroup subGroup;
            group.getGroup(i, out subGroup);
            info += GetGroupDetailedInfo(subGroup);
        }

        return info;
    }

}
