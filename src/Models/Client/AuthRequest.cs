/*
 * Request body naming a sale point, terminal group and terminal, serialized by Newtonsoft.Json
 * under the snake_case keys given by JsonProperty.
 */
using System;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client
{
    public class AuthRequest
    {
        [JsonProperty("sale_point_id")]
        public Guid SalePointId { get; set; }

        [JsonProperty("terminal_group_id")]
        public Guid TerminalGroupId { get; set; }

        [JsonProperty("terminal_id")]
        public Guid TerminalId { get; set; }
    }
}
