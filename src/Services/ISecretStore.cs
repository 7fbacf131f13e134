/*
 * Defines a store of byte values kept under string names; a read may return null.
 */
using System;

namespace PicSmaller.Services;

public interface ISecretStore
{
    byte[]? Read(string name);
    void Write(string name, ReadOnlySpan<byte> value);
    void Delete(string name);
}
