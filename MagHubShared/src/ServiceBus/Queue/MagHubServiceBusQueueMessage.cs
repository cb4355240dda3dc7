/*
 * Message bodies for a service bus queue, all derived from one abstract base that holds string
 * labels. Each class is a property bag with a parameterless constructor, so it can be created
 * empty and filled through its setters. Most also have a constructor that copies its arguments
 * into the properties. Four base labels equal the class names of
 * SentinelCreatedFromTemplateMessage, SentinelReadyToHandlePendingSessionsMessage,
 * SentinelSpecialTargetDiscoveredMessage and SessionTargetHostChangedMessage; the other three
 * classes have no label here.
 */
using MagHubShared.Messaging.Messages.SentinelMessages;
using System;
using System.Collections.Generic;

namespace MagHubShared.ServiceBus.Queue
{
    public abstract class MagHubServiceBusQueueMessage
    {
        /// <summary>
        /// Each value is spelled like the class it labels, so renaming a class leaves its label
        /// unchanged unless the label is edited too.
        /// </summary>
        public const string SentinelCreatedFromTemplate = "SentinelCreatedFromTemplateMessage";
        public const string SentinelReadyToHandlePendingSessions = "SentinelReadyToHandlePendingSessionsMessage";
        public const string SentinelSpecialTargetDiscovered = "SentinelSpecialTargetDiscoveredMessage";
        public const string SessionTargetHostChanged = "SessionTargetHostChangedMessage";
    }

    //Event message for when a template has been used to create a sentinel!
    public class SentinelCreatedFromTemplateMessage : MagHubServiceBusQueueMessage
    {
        public string TemplateSentinelUniqueId { get; set; }
        public string InstantiatedSentinelUniqueId { get; set; }

        public SentinelCreatedFromTemplateMessage() { }

        /// <summary>
        /// Both IDs are strings, so passing them in swapped order still compiles.
        /// </summary>
        public SentinelCreatedFromTemplateMessage(string templateSentinelUniqueId, string instantiatedSentinelUniqueId)
        {
            TemplateSentinelUniqueId = templateSentinelUniqueId;
            InstantiatedSentinelUniqueId = instantiatedSentinelUniqueId;
        }
    }

    public class SentinelCreatedMessage : MagHubServiceBusQueueMessage
    {
        public string CloudConnectAccountId { get; set; }
        public string AgentUniqueId { get; set; }

        public SentinelCreatedMessage() { }

        public SentinelCreatedMessage(string cloudConnectAccountId, string agentUniqueId)
        {
            this.CloudConnectAccountId = cloudConnectAccountId;
            this.AgentUniqueId = agentUniqueId;
        }
    }

    public class SentinelDeletedMessage : MagHubServiceBusQueueMessage
    {
        public string CloudConnectAccountId { get; set; }
        public string AgentUniqueId { get; set; }

        public SentinelDeletedMessage() { }

        public SentinelDeletedMessage(string cloudConnectAccountId, string agentUniqueId)
        {
            this.CloudConnectAccountId = cloudConnectAccountId;
            this.AgentUniqueId = agentUniqueId;
        }
    }

    public class SentinelReadyToHandlePendingSessionsMessage : MagHubServiceBusQueueMessage
    {
        public SentinelReadyToHandlePendingSessionsMessage() { }

        public SentinelReadyToHandlePendingSessionsMessage(string sentinelUniqueId)
        {
            this.SentinelUniqueId = sentinelUniqueId;
        }

        public string SentinelUniqueId { get; set; }
    }

    public class SentinelSpecialTargetDiscoveredMessage : MagHubServiceBusQueueMessage
    {
        /// <summary>
        /// Array of device records; the constructor stores the caller's array reference as is.
        /// </summary>
        public LndDeviceData[] LndDevices { get; set; }
        public string SpecialName { get; set; }
        public string SentinelUniqueID { get; set; }

        public SentinelSpecialTargetDiscoveredMessage() { }

        /// <summary>
        /// uniqueId is stored in SentinelUniqueID, spelled with a capital D, unlike
        /// SentinelUniqueId in the pending-sessions message.
        /// </summary>
        public SentinelSpecialTargetDiscoveredMessage(LndDeviceData[] lndDevices, string specialName, string uniqueId)
        {
            this.LndDevices = lndDevices;
            this.SpecialName = specialName;
            this.SentinelUniqueID = uniqueId;
        }
    }

    public class SentinelTemplateFormInstalled : MagHubServiceBusQueueMessage
    {
        public SentinelTemplateFormInstalled() { }

        /// <summary>
        /// The parameter order (account, template, machine, error) differs from the order of
        /// assignment below. All four are strings, so misordered arguments compile silently.
        /// </summary>
        public SentinelTemplateFormInstalled(string cloudconnectAccount, string templateUniqueId, string machineId, string connectionErrorId)
        {
            this.MachineId = machineId;
            // Only this constructor stamps the time; the parameterless one leaves OccurredAt at
            // DateTime.MinValue until it is set.
            this.OccurredAt = DateTime.UtcNow;
            this.TemplateId = templateUniqueId;
            this.ConnectionErrorId = connectionErrorId;
            this.CloudConnectAccountId = cloudconnectAccount;
        }

        public string MachineId { get; set; }
        public DateTime OccurredAt { get; set; }
        public string TemplateId { get; set; }
        public string ConnectionErrorId { get; set; }
        public string CloudConnectAccountId { get; set; }
    }

    public class SessionTargetHostChangedMessage : MagHubServiceBusQueueMessage
    {
        /// <summary>
        /// Same string as the inherited SessionTargetHostChanged constant, so the two must be kept
        /// equal.
        /// </summary>
        public const string LABEL = "SessionTargetHostChangedMessage";

        public SessionTargetHostChangedMessage() { }

        public SessionTargetHostChangedMessage(string sessionId, string targetHostIp)
        {
            this.SessionId = sessionId;
            this.TargetHostIP = targetHostIp;
        }

        public string SessionId { get; set; }
        public string TargetHostIP { get; set; }
    }

}
