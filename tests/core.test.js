const { test, after } = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');
const { startCore } = require('./core');
const waitFor = require('./wait');

const { home, connection, stderr, log } = startCore();
after(() => connection.close());
const send = (request, argument) => connection.send(request, argument);

const wmiFile = path.join(home, 'wmi.json');
const wmi = () => JSON.parse(fs.readFileSync(wmiFile, 'utf8'));
const office = { Name: 'Office', PrinterState: 0, Default: true, Network: false };
const floor2 = { Name: '\\\\print\\Floor2', PrinterState: 4, Default: false, Network: true };
const adapter = { Description: 'eth0', IPEnabled: true, DHCPEnabled: false, IPAddress: ['192.0.2.5'],
  IPSubnet: ['255.255.255.0'], DNSServerSearchOrder: ['192.0.2.1'] };
function writeWmi() {
  fs.writeFileSync(wmiFile, JSON.stringify({ Win32_Printer: [office, floor2], Win32_NetworkAdapterConfiguration: [adapter] }));
}

test('get-printers: status message and good status follow PrinterState', async () => {
  writeWmi();
  assert.deepStrictEqual(JSON.parse(await send('get-printers')), [
    { name: 'Office', isNetwork: false, isDefault: true, status: '0', statusMessage: 'Idle', goodStatus: true },
    { name: floor2.Name, isNetwork: true, isDefault: false, status: '4', statusMessage: 'Paper Jam', goodStatus: false },
  ]);
});

test('set-default-printer moves Default to the named printer', async () => {
  writeWmi();
  await send('set-default-printer', floor2.Name);
  assert.deepStrictEqual(wmi().Win32_Printer.map((p) => p.Default), [false, true]);
  assert.deepStrictEqual(JSON.parse(await send('get-printers')).map((p) => p.isDefault), [false, true]);
});

test('start-add-printer opens the Add Printer wizard', async () => {
  await send('start-add-printer');
  await waitFor(() => stderr().includes('printui.dll,PrintUIEntry /il'), 'rundll32');
});

test('get-current-ip-info and get-dhcp-enabled describe the adapter of the default route, not lo', async () => {
  const [, name, gateway] = fs.readFileSync('/proc/net/route', 'utf8').match(/^(\S+)\t00000000\t(\S{8})/m);
  const { address, netmask } = os.networkInterfaces()[name].find((a) => a.family === 'IPv4');
  const info = JSON.parse(await send('get-current-ip-info'));
  assert.deepStrictEqual([info.ip, info.subnet, info.gateway], [address, netmask, Buffer.from(gateway, 'hex').reverse().join('.')]);
  assert.strictEqual(JSON.parse(await send('get-dhcp-enabled')), false);
});

test('enable-dhcp turns DHCP on and clears the DNS list', async () => {
  writeWmi();
  await send('enable-dhcp');
  const [a] = wmi().Win32_NetworkAdapterConfiguration;
  assert.strictEqual(a.DHCPEnabled, true);
  assert.strictEqual(a.DNSServerSearchOrder, null);
});

test('set-static-ip sets all five addresses, or nothing when one is invalid', async () => {
  writeWmi();
  const info = { ip: '192.0.2.10', subnet: '255.255.255.0', gateway: '192.0.2.1', primaryDNS: '192.0.2.53', secondaryDNS: '192.0.2.54' };
  await send('set-static-ip', JSON.stringify({ ...info, secondaryDNS: '192.0.2.300' }));
  assert.deepStrictEqual(wmi().Win32_NetworkAdapterConfiguration, [adapter]);
  assert.match(log(), /Failed to set static IP: incorrect info/);

  await send('set-static-ip', JSON.stringify(info));
  const [a] = wmi().Win32_NetworkAdapterConfiguration;
  assert.deepStrictEqual([a.IPAddress, a.IPSubnet, a.DefaultIPGateway, a.DNSServerSearchOrder, a.DHCPEnabled],
    [['192.0.2.10'], ['255.255.255.0'], ['192.0.2.1'], ['192.0.2.53', '192.0.2.54'], false]);
});

test('a handler that throws answers with an error that send rejects with', async () => {
  await assert.rejects(send('add-feed', JSON.stringify({ email: 'alice', password: 'x' })), { Message: /outside the bounds/ });
});
