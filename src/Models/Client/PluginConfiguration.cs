/*
 * Its JSON names come from the JsonProperty attributes; ClientCouponService reads it on each
 * request to build addresses and obtain its token.
 */
using System;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client
{
    /// <summary>
    /// The plug-in's configuration: the coupon service, the message bus and the terminal.
    /// </summary>
    public class PluginConfiguration
    {
        /// <summary>
        /// Must parse as an absolute URI, since every request builds new Uri(HostName); a trailing
        /// slash keeps its path in front of the route.
        /// </summary>
        [JsonProperty("host_name")]
        public string HostName { get; set; }

        [JsonProperty("message_bus_address")]
        public string MessageBusAddress { get; set; }

        [JsonProperty("message_bus_port")]
        public int MessageBusPort { get; set; }

        [JsonProperty("message_bus_login")]
        public string MessageBusLogin { get; set; }

        [JsonProperty("message_bus_password")]
        public string MessageBusPassword { get; set; }

        /// <summary>
        /// SalePointId, TerminalGroupId and TerminalId are the body of the token request.
        /// </summary>
        [JsonProperty("sale_point_id")]
        public Guid SalePointId { get; set; }

        [JsonProperty("terminal_group_id")]
        public Guid TerminalGroupId { get; set; }

        [JsonProperty("terminal_id")]
        public Guid TerminalId { get; set; }
    }
}
