/*
 * Round-trips commands through JsonCommand. Each builder's output is parsed back and must come out
 * as the entity type that carries its fields, while commands with no extra fields stay the plain
 * simple entity.
 */
using PipeJson;
using Xunit;

namespace IxdeNor.Tests
{
    public class JsonCommandTests
    {
        [Fact]
        public void ConnectClientRoundTripsAsConnectEntity()
        {
            // The builder's connect command parses back with CMD 1 and with its address and port
            // unchanged.
            var entity = Assert.IsType<JsonCommand.JsonConnectEntity>(JsonCommand.Parse(JsonCommand.GetConnectClient("198.18.0.1", 54000)));
            Assert.Equal(1, entity.CMD);
            Assert.Equal("198.18.0.1", entity.ADDRESS);
            Assert.Equal(54000, entity.PORT);
        }

        [Fact]
        public void PinCodeRoundTripsAsPinEntity()
        {
            var entity = Assert.IsType<JsonCommand.JsonPinEntity>(JsonCommand.Parse(JsonCommand.GetInputPinCode("0042")));
            Assert.Equal(7, entity.CMD);
            Assert.Equal("0042", entity.PIN);
        }

        [Theory]
        [InlineData(CMD.TCP_START_SERVER)]
        [InlineData(CMD.ASK_STATES)]
        [InlineData(CMD.UPDATE_SETTING)]
        [InlineData(CMD.TEST_100)]
        public void SimpleCmdThatParseDoesNotMapIsThePlainEntity(CMD cmd)
        {
            var entity = JsonCommand.Parse(JsonCommand.GetSimpleCmd(cmd));
            // An exact GetType comparison fails for any subclass, so these commands must not be
            // mapped to a richer entity.
            Assert.Equal(typeof(JsonCommand.JsonSimpleEntity), entity.GetType());
            Assert.Equal((byte)cmd, entity.CMD);
        }

        [Fact]
        public void StatusWithSubCmdParsesAsSubCmdEntity()
        {
            // The fields present choose the type: CMD 4 with SUBCMD gives JsonSubCmdEntity, and
            // CMD 6 with SUBCMD and VALUE gives JsonValueEntity.
            var entity = Assert.IsType<JsonCommand.JsonSubCmdEntity>(JsonCommand.Parse("{\"CMD\":4,\"SUBCMD\":1}"));
            Assert.Equal(1, entity.SUBCMD);
            var value = Assert.IsType<JsonCommand.JsonValueEntity>(JsonCommand.Parse("{\"CMD\":6,\"SUBCMD\":2,\"VALUE\":\"v\"}"));
            Assert.Equal("v", value.VALUE);
        }
    }
}
