// SPDX-License-Identifier: MIT
pragma solidity ^0.8.0;

// Minimal ERC-20 for the tests, with the public fields that EtherService.GetCanSell and
// Get_liquidityFee read. The deployer holds the whole supply.
contract TestToken {
    string public name = "Talre Test";
    string public symbol = "TLT";
    uint8 public decimals = 6;
    bool public swapAndLiquifyEnabled = true;
    uint256 public _liquidityFee = 4;
    mapping(address => uint256) public balanceOf;

    event Transfer(address indexed from, address indexed to, uint256 value);

    constructor() {
        balanceOf[msg.sender] = 1000000 * 10 ** 6;
    }

    function transfer(address to, uint256 value) public returns (bool) {
        require(balanceOf[msg.sender] >= value, "balance too low");
        balanceOf[msg.sender] -= value;
        balanceOf[to] += value;
        emit Transfer(msg.sender, to, value);
        return true;
    }
}
