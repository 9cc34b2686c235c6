/*
 * Checks that both pipe service contracts load through WCF's ContractDescription as duplex
 * contracts, each paired with its own callback contract type and exposing sixteen operations.
 */
using System;
using System.ServiceModel.Description;
using BelveNex.Communications.Server.AMEM;
using Xunit;

namespace Backend.Tests
{
    public class AMEMContractTests
    {
        [Theory]
        [InlineData(typeof(I_AMEM_PIPE_ServiceContract2), typeof(I_AMEM_PIPE_CallbackContract2))]
        [InlineData(typeof(I_AMEM_PIPE_ServiceContract3), typeof(I_AMEM_PIPE_CallbackContract3))]
        public void PipeContracts_LoadAsDuplexContracts(Type contract, Type callback)
        {
            // GetContract builds the description from the interface's service contract attributes,
            // so the callback type is read from the contract itself.
            ContractDescription description = ContractDescription.GetContract(contract);
            Assert.Equal(callback, description.CallbackContractType);
            Assert.Equal(16, description.Operations.Count);
        }
    }
}
