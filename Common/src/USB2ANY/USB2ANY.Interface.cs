/*
 * Implements a message-driven front end for a USB adapter that is reached through native calls.
 * Dispatch routes each message, first by command and then by protocol, to the SPI, I2C, OWI, SMBus
 * or GPIO handlers. Each protocol keeps its configs in a dictionary keyed by bus address; each
 * entry holds a list of configs whose address spans SetConfig keeps from overlapping. Read and
 * write handlers pick a config for every register address, split the addresses into transfers of
 * at most 48 bytes, and reapply hardware settings only when the cached Last*Cfg must change. The
 * _*_Configured flags gate later calls, and Close runs Reset before releasing the handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using USBIO;

namespace USB2ANY
{
	public partial class USB2ANY : ICommunicationInterface, ISPISupported, II2CSupported, IGPIOSupported
	{
		/// <summary>
		/// Native handle returned by the open call. Every native call this instance makes passes
		/// it, so it must stay valid until Close has released it.
		/// </summary>
		internal int _handle;
		/// <summary>
		/// Largest number of bytes packed into one transfer. SPI and I2C transfer groups, SMBus
		/// address groups, OWI transactions (one byte per bit) and OWI mode sequences are all
		/// bounded by this value.
		/// </summary>
		internal const int MAX_BUFFER_SIZE = 48;

		/// <summary>
		/// Set by the SetConfig methods and by the SPI_Configure overloads, and cleared by Reset or
		/// by deleting the last config. Move, Delete, the scan methods and the SPI and OWI
		/// GetConfig check these flags. GPIO_Set uses the SPI and I2C flags to refuse pins those
		/// buses occupy.
		/// </summary>
		internal bool _SPI_Configured;
		internal bool _I2C_Configured;
		internal bool _OWI_Configured;
		internal bool _SMBus_Configured;

		/// <summary>
		/// Flipped by each successful Identify call, so consecutive calls alternate between the two
		/// LED patterns.
		/// </summary>
		private bool isIdentifying;

		/// <summary>
		/// Wraps a handle that is already open; Open is the usual way to get one. VID and PID are
		/// fixed, one bus is reported for each serial protocol, and 13 GPIO pins are reported,
		/// matching the 13 pin arguments the native GPIO calls take.
		/// </summary>
		public USB2ANY(int handle, string serialNumber)
		{
			_handle = handle;
			VID = 0x2047;
			PID = 0x0301;
			SerialNumber = serialNumber;

			// Every config store starts empty. Its keys are bus addresses and its values are lists
			// of configs, filled by the SetConfig methods.
			SPIConfigs = new Dictionary<uint, List<SPI_Config>>();
			SPI_BusCount = 1;

			I2CConfigs = new Dictionary<uint, List<I2C_Config>>();
			I2C_BusCount = 1;

			OWIConfigs = new Dictionary<uint, List<OWI_Config>>();
			OWI_BusCount = 1;

			SMBusConfigs = new Dictionary<uint, List<SMBus_Config>>();
			SMBus_BusCount = 1;

			// GPIO_Count bounds the requests that GPIO_Set and GPIO_Get accept and sizes the
			// per-pin arrays they build.
			GPIO_Count = 13;
		}

		public static int ProtocolFlags { get; } = 11;

		public ushort VID { get; }

		public ushort PID { get; }

		public string SerialNumber { get; private set; }

		/// <summary>
		/// Enumerates the attached adapters. A negative count from the native search is returned as
		/// an error named by casting it to ErrorCode; otherwise each index is asked for its serial
		/// number. Every entry advertises the same fixed capabilities. If a serial lookup fails,
		/// that error is returned and the array keeps only the entries filled before it; the rest
		/// stay null.
		/// </summary>
		public static IReturnMessage ListAvailableInterfaces(out InterfaceInfo[] interfaces)
		{
			interfaces = null;
			int count = U2AFindControllers();
			if (count < 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)count).ToString());
			}
			interfaces = new InterfaceInfo[count];
			for (int i = 0; i < count; i++)
			{
				// The builder's capacity of 40 is the space offered to the native call for the
				// serial text.
				var b = new StringBuilder(40);
				var snRes = U2AGetSerialNumber(i, b);
				if (snRes < 0)
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)snRes).ToString());
				}
				interfaces[i] = new InterfaceInfo(b.ToString(),
					new Dictionary<IOProtocol, int>() { { IOProtocol.GPIO, 13 }, { IOProtocol.I2C, 1 }, { IOProtocol.SPI, 1 } });
			}

			return U2AERR.OK;
		}

		/// <summary>
		/// Maps a requested clock rate to a value the adapter can use. For the I2C family it
		/// returns a speed code rather than a rate. For SPI and uWire it returns the rate of the
		/// whole-number divider of 24 MHz that does not exceed the request. Every other protocol
		/// gets its input back unchanged.
		/// </summary>
		public uint CoerceClockRate(IOProtocol p, uint inputClockRate)
		{
			switch (p)
			{
				case IOProtocol.I2C:
				case IOProtocol.I3C:
				case IOProtocol.SMBus:
					// Three discrete rates supported for I2C
					if (inputClockRate >= 400000) return 1;
					else if (inputClockRate >= 100000) return 0;
					// Requests below 100000 reach this line. A request of 400000 or more has
					// already returned 1, and one from 100000 to 399999 has returned 0.
					return 2;
				case IOProtocol.SPI:
				case IOProtocol.uWire:
					// USB2ANY discrete rates are below or equal to the input rate.
					// USB2ANY SPI rate between 366.94Hz and 8.0MHz
					if (inputClockRate < 367) return 367;
					// A request above the top rate is clamped to 8000000 before any division, so
					// the divider below is at least 3.
					if (inputClockRate > 8000000) return 8000000;
					// Integer division gives the divider whose rate is at or just above the
					// request. A nonzero remainder means that rate is too fast, so the next larger
					// divider is used. Example: 5000000 gives div 4, and 4 * 5000000 is not
					// 24000000, so 24000000 / 5 = 4800000 is returned. A request of 6000000 gives
					// div 4 exactly and returns 6000000.
					uint div = 24000000 / inputClockRate;
					if (div * inputClockRate != 24000000)
					{
						return 24000000 / (div + 1);
					}
					return 24000000 / div;
				default:
					return inputClockRate;// no special coercion
			}
		}

		/// <summary>
		/// Returns the vendor and product ID pair used to register for device attach and remove
		/// events; it is the same pair the constructor assigns.
		/// </summary>
		public static USBInfo[] GetInterfaceEventRegistrationInfo()
		{
			return new USBInfo[] { new USBInfo(0x2047, 0x0301) };
		}

		/// <summary>
		/// Opens the adapter with the given serial number. A non-negative native result is the
		/// handle, wrapped in a new instance. A negative result is returned as an error, and
		/// deviceInstance stays null.
		/// </summary>
		public static IReturnMessage Open(string serialNumber, out ICommunicationInterface deviceInstance)
		{
			deviceInstance = null;
			var res = U2AOpen(serialNumber);
			if (res < 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			deviceInstance = new USB2ANY(res, serialNumber);
			return U2AERR.OK;
		}

		/// <summary>
		/// Puts the adapter back to its defaults before releasing the native handle. The Reset
		/// result is ignored, so a failure to reset the GPIO pins does not stop the handle from
		/// closing.
		/// </summary>
		public IReturnMessage Close()
		{
			// Reset to defaults first
			Reset();
			var res = U2AClose(_handle);
			if (res < 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			return U2AERR.OK;
		}

		/// <summary>
		/// Clears every protocol's stored configs and cached last config, then sets all GPIO pins
		/// to input with pull-down. The protocol resets shown here return OK, so the status
		/// returned is the GPIO one.
		/// </summary>
		public IReturnMessage Reset()
		{
			SPI_Reset();
			I2C_Reset();
			OWI_Reset();
			SMBus_Reset();
			return GPIO_Reset();
		}

		/// <summary>
		/// Alternates between two LED patterns: the first call turns the LEDs off with fast
		/// blinking, and the next sets green without blinking. The flag flips only after the native
		/// call succeeds, so a failed call is retried with the same pattern next time.
		/// </summary>
		public IReturnMessage Identify()
		{
			int res;
			if (isIdentifying)
			{
				res = U2ALED_SetState(_handle, LEDState.LEDS_GREEN_ON, BlinkCode.LEDS_NON_BLINK);
			}
			else
			{
				res = U2ALED_SetState(_handle, LEDState.LEDS_OFF, BlinkCode.LEDS_BLINK_FAST);
			}
			if (res < 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			isIdentifying = !isIdentifying;
			return U2AERR.OK;
		}

		/// <summary>
		/// Routes a message by command, then by protocol. Each case first checks that the message
		/// has the concrete type it needs and returns ERR_BAD_COMMAND if not. Protocols a case does
		/// not handle get ERR_NOT_SUPPORTED, and commands that match no case fall through to the
		/// final ERR_BAD_COMMAND.
		/// </summary>
		public IReturnMessage Dispatch(IMessage message)
		{
			var cmd = message.Command;
			switch (cmd)
			{
				#region READ/WRITE { SPI, I2C, SMB }

				// Reads, writes, configuration and per-protocol reset take the protocol from the
				// message itself, so one instance serves SPI, I2C, OWI and SMBus traffic side by
				// side.
				case MessageCommand.PROTOCOL_WRITE:
					{
						if (message is not RegisterIOMessage m)
						{
							return new U2AERR(USBIO.ReturnStatus.ERR_BAD_COMMAND,
								$"Message command was {MessageCommand.PROTOCOL_WRITE}, but message was not {nameof(RegisterIOMessage)}.");
						}
						return m.Protocol switch
						{
							IOProtocol.SPI => SPI_Write(m),
							IOProtocol.I2C => I2C_Write(m),
							IOProtocol.OWI => OWI_Write(m),
							IOProtocol.SMBus => SMBus_Write(m),
							_ => new U2AERR(USBIO.ReturnStatus.ERR_NOT_SUPPORTED, $"Protocol {m.Protocol} not supported."),
						};
					}

				case MessageCommand.PROTOCOL_READ:
					{
						if (message is not RegisterIOMessage m)
						{
							return new U2AERR(USBIO.ReturnStatus.ERR_BAD_COMMAND,
								$"Message command was {MessageCommand.PROTOCOL_READ}, but message was not {nameof(RegisterIOMessage)}.");
						}
						return m.Protocol switch
						{
							IOProtocol.SPI => SPI_Read(m),
							IOProtocol.I2C => I2C_Read(m),
							IOProtocol.OWI => OWI_Read(m),
							IOProtocol.SMBus => SMBus_Read(m),
							_ => new U2AERR(USBIO.ReturnStatus.ERR_NOT_SUPPORTED, $"Protocol {m.Protocol} not supported."),
						};
					}
				case MessageCommand.PROTOCOL_SCAN:
					{
						if (message is not ScanProtocolMessage m)
						{
							return new U2AERR(USBIO.ReturnStatus.ERR_BAD_COMMAND,
								$"Message command was {MessageCommand.PROTOCOL_SCAN}, but message was not {nameof(ScanProtocolMessage)}.");
						}
						// Only I2C and SMBus probe addresses; an SPI or OWI scan falls to the
						// not-supported arm.
						return m.Protocol switch
						{
							IOProtocol.I2C => I2C_Scan(m),
							IOProtocol.SMBus => SMBus_Scan(m),
							_ => new U2AERR(USBIO.ReturnStatus.ERR_NOT_SUPPORTED, $"Protocol {m.Protocol} not supported."),
						};
					}

				#endregion

				#region CONFIGURE { SPI, I2C, SMB }

				case MessageCommand.PROTOCOL_SET:
					{
						if (message is not ConfigureProtocolMessage m)
						{
							return new U2AERR(USBIO.ReturnStatus.ERR_BAD_COMMAND,
								$"Message command was {MessageCommand.PROTOCOL_SET}, but message was not {nameof(ConfigureProtocolMessage)}.");
						}
						return m.Protocol switch
						{
							IOProtocol.SPI => SPI_SetConfig(m),
							IOProtocol.I2C => I2C_SetConfig(m),
							IOProtocol.OWI => OWI_SetConfig(m),
							IOProtocol.SMBus => SMBus_SetConfig(m),
							_ => new U2AERR(USBIO.ReturnStatus.ERR_NOT_SUPPORTED, $"Protocol {m.Protocol} not supported."),
						};
					}

				case MessageCommand.PROTOCOL_GET:
					{
						if (message is not ConfigureProtocolMessage m)
						{
							return new U2AERR(USBIO.ReturnStatus.ERR_BAD_COMMAND,
								$"Message command was {MessageCommand.PROTOCOL_GET}, but message was not {nameof(ConfigureProtocolMessage)}.");
						}
						return m.Protocol switch
						{
							IOProtocol.SPI => SPI_GetConfig(m),
							IOProtocol.I2C => I2C_GetConfig(m),
							IOProtocol.OWI => OWI_GetConfig(m),
							IOProtocol.SMBus => SMBus_GetConfig(m),
							_ => new U2AERR(USBIO.ReturnStatus.ERR_NOT_SUPPORTED, $"Protocol {m.Protocol} not supported."),
						};
					}

				case MessageCommand.PROTOCOL_MOVE:
					{
						if (message is not MoveProtocolMessage m)
						{
							return new U2AERR(USBIO.ReturnStatus.ERR_BAD_COMMAND,
								$"Message command was {MessageCommand.PROTOCOL_MOVE}, but message was not {nameof(MoveProtocolMessage)}.");
						}
						return m.Protocol switch
						{
							IOProtocol.SPI => SPI_MoveConfig(m),
							IOProtocol.I2C => I2C_MoveConfig(m),
							IOProtocol.OWI => OWI_MoveConfig(m),
							IOProtocol.SMBus => SMBus_MoveConfig(m),
							_ => new U2AERR(USBIO.ReturnStatus.ERR_NOT_SUPPORTED, $"Protocol {m.Protocol} not supported."),
						};
					}

				case MessageCommand.PROTOCOL_DELETE:
					{
						if (message is not ConfigureProtocolMessage m)
						{
							return new U2AERR(USBIO.ReturnStatus.ERR_BAD_COMMAND,
								$"Message command was {MessageCommand.PROTOCOL_DELETE}, but message was not {nameof(ConfigureProtocolMessage)}.");
						}
						return m.Protocol switch
						{
							IOProtocol.SPI => SPI_DeleteConfig(m),
							IOProtocol.I2C => I2C_DeleteConfig(m),
							IOProtocol.OWI => OWI_DeleteConfig(m),
							IOProtocol.SMBus => SMBus_DeleteConfig(m),
							_ => new U2AERR(USBIO.ReturnStatus.ERR_NOT_SUPPORTED, $"Protocol {m.Protocol} not supported."),
						};
					}

				case MessageCommand.PROTOCOL_RESET:
					{
						if (message is not ConfigureProtocolMessage m)
						{
							return new U2AERR(USBIO.ReturnStatus.ERR_BAD_COMMAND,
								$"Message command was {MessageCommand.PROTOCOL_RESET}, but message was not {nameof(ConfigureProtocolMessage)}.");
						}
						// Resetting a protocol this way discards its configs on every bus address,
						// not just the bus address in the message.
						return m.Protocol switch
						{
							IOProtocol.SPI => SPI_Reset(),
							IOProtocol.I2C => I2C_Reset(),
							IOProtocol.OWI => OWI_Reset(),
							IOProtocol.SMBus => SMBus_Reset(),
							_ => new U2AERR(USBIO.ReturnStatus.ERR_NOT_SUPPORTED, $"Protocol {m.Protocol} not supported."),
						};
					}

				#endregion CONFIGURE

				#region GPIO

				case MessageCommand.GPIO_SET:
					{
						if (message is not WriteGPIOMessage m)
						{
							return new U2AERR(USBIO.ReturnStatus.ERR_BAD_COMMAND,
								$"Message command was {MessageCommand.GPIO_SET}, but message was not ConfigureGPIOMessage.");
						}
						return GPIO_Set(m);
					}

				case MessageCommand.GPIO_GET:
					{
						if (message is not ReadGPIOMessage m)
						{
							return new U2AERR(USBIO.ReturnStatus.ERR_BAD_COMMAND,
								$"Message command was {MessageCommand.GPIO_GET}, but message was not ConfigureGPIOMessage.");
						}
						return GPIO_Get(m);
					}

				#endregion GPIO

				// A general reset leaves the handle open; only GENERAL_CLOSE releases it.
				case MessageCommand.GENERAL_RESET:
					{
						return Reset();
					}

				case MessageCommand.GENERAL_IDENTIFY:
					{
						return Identify();
					}

				case MessageCommand.GENERAL_CLOSE:
					{
						return Close();
					}

				// Open and listing are static members of the class, so an instance that is already
				// open refuses them.
				case MessageCommand.GENERAL_OPEN:
					return new U2AERR(USBIO.ReturnStatus.ERR_NOT_SUPPORTED,
						$"Instances of interfaces do not support {MessageCommand.GENERAL_OPEN} command.");
				case MessageCommand.GENERAL_LIST:
					return new U2AERR(USBIO.ReturnStatus.ERR_NOT_SUPPORTED,
						$"Instances of interfaces do not support {MessageCommand.GENERAL_LIST} command.");
			}
			return new U2AERR(USBIO.ReturnStatus.ERR_BAD_COMMAND,
				$"Command {message.Command} not recognized.");
		}

		#region ICommunicationInterface.SPI

		public int SPI_BusCount { get; }

		/// <summary>
		/// Returns the first config on the message's bus address whose span contains
		/// Address[index]. It returns null when the bus address has no entry, when the list is
		/// empty, or when no span matches.
		/// </summary>
		private SPI_Config SPIFindConfig(RegisterIOMessage m, int index)
		{
			if (!SPIConfigs.TryGetValue(m.BusAddress, out var configs) || configs.Count == 0)
			{
				return null;
			}

			foreach (var c in configs)
			{
				if (c.ContainsAddress(m.Address[index]))
				{
					return c;
				}
			}
			return null;
		}

		/// <summary>
		/// Finds a config by ConfigID on the message's bus address. SetConfig treats a hit as an
		/// edit of that config and a miss as a request to create a new one.
		/// </summary>
		private SPI_Config SPIFindConfig(ConfigureProtocolMessage m)
		{
			if (!SPIConfigs.TryGetValue(m.BusAddress, out var configs) || configs.Count == 0)
			{
				return null;
			}
			foreach (var c in configs)
			{
				if (c.ConfigID == m.ConfigID)
				{
					return c;
				}
			}
			return null;
		}

		/// <summary>
		/// Writes each pair of Address[i] and Data[i] in two passes. The first pass picks a config
		/// for every address and works out the size of each transfer group. The second pass packs
		/// each formatted word, most significant byte first, into a 48-byte buffer and sends the
		/// buffer when its group is full, reconfiguring the bus when the config changes. Processed
		/// becomes the number of addresses in groups that were sent, so after a failure the caller
		/// knows where to resume.
		/// </summary>
		public IReturnMessage SPI_Write(RegisterIOMessage writes)
		{
			int nAddresses = writes.Address.Length;
			if (nAddresses == 0)
			{
				return U2AERR.OK;
			}

			// Seeding the config with the lookup for the first address lets a run of addresses in
			// the same span skip the lookup in the loop.
			SPI_Config cfg = SPIFindConfig(writes, 0);
			// cs_cfgs[i] holds the config chosen for address i, so the sending pass does not look
			// it up again.
			var cs_cfgs = new List<SPI_Config>(nAddresses);

			var dataGroups = new List<uint>();
			uint currentGroupDataSize = 0;
			for (int i = 0; i < nAddresses; i++)
			{
				// get config
				if (cfg == null || !cfg.ContainsAddress(writes.Address[i]))
				{
					// A failed lookup returns before anything is sent and without setting
					// Processed.
					cfg = SPIFindConfig(writes, i);
					if (cfg == null)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_CONFIG_LOOKUP,
							$"Write: no SPI config for bus address {writes.BusAddress} contains address {writes.Address[i]}.");
					}
				}
				cs_cfgs.Add(cfg);
				// set up groups: one ends at 48 data bytes and where the config must change
				if (currentGroupDataSize + cfg.BytesPerCS > MAX_BUFFER_SIZE || (currentGroupDataSize > 0 && cfg.MustUpdate(cs_cfgs[i - 1])))
				{
					// Closing a group here makes the current address the first of the next group.
					// Example: with 3 bytes per word, 16 addresses fill 48 bytes and the 17th
					// starts a new group, giving group sizes 48 and 3. The other split happens
					// where MustUpdate reports that the previous address's config cannot stay
					// applied; the size test before it keeps i = 0 from reading cs_cfgs[-1].
					dataGroups.Add(currentGroupDataSize);
					currentGroupDataSize = cfg.BytesPerCS;
				}
				else
				{
					currentGroupDataSize += cfg.BytesPerCS;
				}
			}
			// catch any leftover bytes and add to a group.
			if (currentGroupDataSize > 0)
			{
				// Records the final partial group so that the last addresses are also sent.
				dataGroups.Add(currentGroupDataSize);
			}

			// Reused in the sending pass as the fill position inside valueToSend.
			currentGroupDataSize = 0;
			var valueToSend = new byte[MAX_BUFFER_SIZE];
			var currentGroupIdx = 0;
			// Index just past the last address of a group that was sent; it becomes Processed.
			var firstPotentialUpdateIdx = 0U;
			var res = U2AERR.OK;
			for (uint addrIdx = 0; addrIdx < nAddresses; addrIdx++)
			{
				cfg = cs_cfgs[(int)addrIdx];
				// This is a reference comparison with the cached config. A different object that
				// MustUpdate judges compatible is only recorded as the cached config, so the bus
				// is not reconfigured.
				if (cfg != LastSPICfg)
				{
					// if cfg is different from the last, then maybe waste time updating it.
					if (!cfg.MustUpdate(LastSPICfg))
					{
						LastSPICfg = cfg;
					}
					else
					{
						// On success SPI_Configure also stores cfg as LastSPICfg.
						res = SPI_Configure(cfg);
						if (res.Status != USBIO.ReturnStatus.OK)
						{
							// Breaking here leaves Processed at the end of the last group sent and
							// returns the configure error.
							break;
						}
					}
				}

				// FormatWrite yields the whole word for this address, and its low BytesPerCS bytes
				// go out most significant first. Example: with 2 bytes, 0x8A05 is stored as 0x8A
				// and then 0x05.
				var formatted = cfg.FormatWrite(writes.Address[addrIdx], writes.Data[addrIdx]);
				for (int cfgByte = (int)cfg.BytesPerCS - 1; cfgByte >= 0; cfgByte--)
				{
					valueToSend[currentGroupDataSize++] = (byte)(formatted >> (8 * cfgByte));
				}

				// A group is sent once the fill position equals the size the first pass computed
				// for it. The buffer is not cleared between groups because each group writes from
				// position 0.
				if (dataGroups[currentGroupIdx] == currentGroupDataSize)
				{
					// The size fits in a byte because no group exceeds 48 bytes.
					res = SPI_WriteAndRead(writes.BusAddress, (byte)currentGroupDataSize, valueToSend);
					if (res.Status != USBIO.ReturnStatus.OK)
					{
						break;
					}
					firstPotentialUpdateIdx = addrIdx + 1;
					currentGroupIdx++;
					currentGroupDataSize = 0;
				}
			}
			writes.Processed = firstPotentialUpdateIdx;
			return res;
		}

		/// <summary>
		/// Uses the same two-pass grouping as SPI_Write, but the words come from FormatRead and the
		/// bytes clocked back arrive in valueToSend. After each group is sent, its received bytes
		/// are copied into valueReceived. Data is then filled only for addresses before
		/// firstPotentialUpdateIdx, so after a failure only completed groups overwrite Data, and
		/// Processed says how many addresses that covers.
		/// </summary>
		public IReturnMessage SPI_Read(RegisterIOMessage reads)
		{
			int nAddresses = reads.Address.Length;
			if (nAddresses == 0)
			{
				return U2AERR.OK;
			}

			SPI_Config cfg = SPIFindConfig(reads, 0);
			var cs_cfgs = new List<SPI_Config>(nAddresses);

			var dataGroups = new List<uint>();
			uint currentGroupDataSize = 0;
			for (int i = 0; i < nAddresses; i++)
			{
				// get config
				if (cfg == null || !cfg.ContainsAddress(reads.Address[i]))
				{
					cfg = SPIFindConfig(reads, i);
					if (cfg == null)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_CONFIG_LOOKUP,
							$"Read: no SPI config for bus address \"{reads.BusAddress}\" contains address {reads.Address[i]}.");
					}
				}
				cs_cfgs.Add(cfg);
				// set up groups: one ends at 48 data bytes and where the config must change
				if (currentGroupDataSize + cfg.BytesPerCS > MAX_BUFFER_SIZE || (currentGroupDataSize > 0 && cfg.MustUpdate(cs_cfgs[i - 1])))
				{
					dataGroups.Add(currentGroupDataSize);
					currentGroupDataSize = cfg.BytesPerCS;
				}
				else
				{
					currentGroupDataSize += cfg.BytesPerCS;
				}
			}
			// catch any leftover bytes and add to a group.
			if (currentGroupDataSize > 0)
			{
				dataGroups.Add(currentGroupDataSize);
			}
			currentGroupDataSize = 0;
			var valueToSend = new byte[MAX_BUFFER_SIZE];
			// Total bytes over all groups; it sizes valueReceived to hold every byte that can come
			// back.
			uint dataSize = 0;
			for (int i = 0; i < dataGroups.Count; i++)
			{
				dataSize = dataSize + dataGroups[i];
			}
			var valueReceived = new byte[dataSize];
			var currentGroupIdx = 0;
			uint totalProcessed = 0,
				firstPotentialUpdateIdx = 0,
				cfgCopyIdx;
			var res = U2AERR.OK;
			for (uint addrIdx = 0; addrIdx < nAddresses; addrIdx++)
			{
				cfg = cs_cfgs[(int)addrIdx];
				if (cfg != LastSPICfg)
				{
					// if cfg is different from the last, then maybe waste time updating it.
					if (!cfg.MustUpdate(LastSPICfg))
					{
						LastSPICfg = cfg;
					}
					else
					{
						res = SPI_Configure(cfg);
						if (res.Status != USBIO.ReturnStatus.OK)
						{
							break;
						}
					}
				}
				var formatted = cfg.FormatRead(reads.Address[addrIdx], reads.Data[addrIdx]);
				for (int cfgByte = (int)cfg.BytesPerCS - 1; cfgByte >= 0; cfgByte--)
				{
					valueToSend[currentGroupDataSize++] = (byte)(formatted >> (8 * cfgByte));
				}
				if (dataGroups[currentGroupIdx] == currentGroupDataSize)
				{
					// After this call valueToSend holds the bytes read during the exchange, and
					// the copy below depends on that.
					res = SPI_WriteAndRead(reads.BusAddress, (byte)currentGroupDataSize, valueToSend);
					if (res.Status != USBIO.ReturnStatus.OK)
					{
						break;
					}
					// the command waits until all sent, then to this point until all received. 
					// Can distribute those values into valueReceived
					for (cfgCopyIdx = 0; cfgCopyIdx < currentGroupDataSize; cfgCopyIdx++)
					{
						// totalProcessed is the byte offset of this group inside valueReceived.
						valueReceived[totalProcessed + cfgCopyIdx] = valueToSend[cfgCopyIdx];
					}
					totalProcessed += currentGroupDataSize;
					firstPotentialUpdateIdx = addrIdx + 1;
					currentGroupIdx++;
					currentGroupDataSize = 0;
				}
			}

			currentGroupDataSize = 0;
			// Addresses are unpacked in the order they were packed, so currentGroupDataSize now
			// walks valueReceived from byte 0 and stays aligned with each address's BytesPerCS.
			for (uint addrIdx = 0; addrIdx < firstPotentialUpdateIdx; addrIdx++)
			{
				cfg = cs_cfgs[(int)addrIdx];

				var formatted = 0UL;
				for (int cfgByte = (int)cfg.BytesPerCS - 1; cfgByte >= 0; cfgByte--)
				{
					// Rebuilds the word big-endian, undoing the packing order used when sending.
					formatted |= ((ulong)valueReceived[currentGroupDataSize++] << (8 * cfgByte));
				}
				// Example: received bytes 0x12 0x34 with 2 bytes per word give 0x1234; with
				// DataOffset 0 and DataMask 0xFF the stored value is 0x34.
				reads.Data[(int)addrIdx] = (formatted >> (int)cfg.DataOffset) & cfg.DataMask;
			}
			reads.Processed = firstPotentialUpdateIdx;
			return res;
		}

		/// <summary>
		/// Builds the config to store as a copy of the one with the message's ConfigID, or as a
		/// fresh config built from the message, then applies each known dictionary key in a fixed
		/// order. A parse or range failure returns at once and leaves the stored configs untouched,
		/// because only the copy has changed. Each key is checked against values already on the
		/// copy, so sizes set earlier in the same call are the ones later checks use. Keys that are
		/// absent keep the copied or default value.
		/// </summary>
		public IReturnMessage SPI_SetConfig(ConfigureProtocolMessage configMessage)
		{
			// Nothing in this method changes this value, so a successful call marks SPI as
			// configured.
			bool wasDirty = true;
			var target = SPIFindConfig(configMessage);
			var newCfg = target?.Copy() ?? new SPI_Config(configMessage);
			var dct = configMessage.Config;
			// Set when a size or offset key is present; the combined checks further down run only
			// in that case.
			bool keyPresent = false;

			// basic properties
			if (dct.TryGetValue("PAGE_INDEX", out var pageIndexSTR))
			{
				if (uint.TryParse(pageIndexSTR, out var b))
				{
					newCfg.PageIndex = b;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SPI_SetConfig: config dictionary \"PAGE_INDEX\" failed to parse as integer " +
						$"(value = {pageIndexSTR}).");
				}
			}
			// TRANSACTION_BITS is read before ADDRESS_BITS and DATA_BITS because both are bounded
			// by the transaction width on the copy.
			if (dct.TryGetValue("TRANSACTION_BITS", out var transactionBitsSTR))
			{
				if (uint.TryParse(transactionBitsSTR, out var b))
				{
					// The limit of 64 matches the 64-bit words that the formatting and the masks
					// below work on.
					if (b > 64)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SPI_SetConfig: config dictionary \"TRANSACTION_BITS\" key out of range " +
							$"(TRANSACTION_BITS = {b}, range: 0 < TRANSACTION_BITS <= 64).");
					}
					newCfg.TransactionBits = b;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SPI_SetConfig: config dictionary \"TRANSACTION_BITS\" failed to parse as integer " +
						$"(value = {transactionBitsSTR}).");
				}
				keyPresent = true;
			}
			if (dct.TryGetValue("ADDRESS_BITS", out var addressBitsSTR))
			{
				if (uint.TryParse(addressBitsSTR, out var b))
				{
					if (b > newCfg.TransactionBits)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SPI_SetConfig: config dictionary \"ADDRESS_BITS\" key out of range " +
							$"(ADDRESS_BITS = {b}, range: 0 < ADDRESS_BITS <= TransactionBits).");
					}
					newCfg.AddressBits = b;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SPI_SetConfig: config dictionary \"ADDRESS_BITS\" failed to parse as integer " +
						$"(value = {addressBitsSTR}).");
				}
				keyPresent = true;
			}
			if (dct.TryGetValue("DATA_BITS", out var dataBitsSTR))
			{
				if (uint.TryParse(dataBitsSTR, out var b))
				{
					if (b > newCfg.TransactionBits)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SPI_SetConfig: config dictionary \"DATA_BITS\" key out of range " +
							$"(DATA_BITS = {b}, range: 0 < DATA_BITS <= TransactionBits).");
					}
					newCfg.DataBits = b;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SPI_SetConfig: config dictionary \"DATA_BITS\" failed to parse as integer " +
						$"(value = {dataBitsSTR}).");
				}
				keyPresent = true;
			}
			if (dct.TryGetValue("PAGE_BITS", out var pageBitsSTR))
			{
				// Parses straight into the field. PAGE_BITS widens the address limit computed
				// below but has no range check of its own and does not set keyPresent.
				if (!uint.TryParse(pageBitsSTR, out newCfg.PageBits))
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SPI_SetConfig: config dictionary \"PAGE_BITS\" failed to parse as integer " +
						$"(value = {pageBitsSTR}).");
				}
			}

			// calculate upper limit
			ulong upperLimit;
			// Highest address a span may reach: AddressBits + PageBits bits. Example: 7 address
			// bits and 1 page bit give 255.
			if (newCfg.AddressBits + newCfg.PageBits == 32)
			{
				upperLimit = 0xFFFFFFFF;
			}
			else
			{
				upperLimit = (1UL << (int)(newCfg.AddressBits + newCfg.PageBits)) - 1;
			}

			// Addresses and RowCounts
			if (dct.TryGetValue("ADDRESSES", out var addressSTR))
			{
				// All whitespace is removed before splitting, so "0, 16" and "0,16" parse the same
				// way.
				var addressToks = _remWS.Replace(addressSTR, "").Split(',');

				// When the same call has no ROWCOUNTS key, the new address list must have as many
				// entries as the stored row-count list.
				if (addressToks.Length != newCfg.RowCounts.Length && !dct.ContainsKey("ROWCOUNTS"))
				{
					// if this is a new config, it could be provided with the command... check if row counts are provided with the command
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SPI_SetConfig: config dictionary \"ROWCOUNTS\" key and \"ADDRESSES\" key " + 
						$"cannot have different number of columns defined (ADDRESSES length = {addressToks.Length}, ROWCOUNTS length = {newCfg.RowCounts.Length}).");
				}

				var adr = new uint[addressToks.Length];
				for (int i = 0; i < addressToks.Length; i++)
				{
					if (!uint.TryParse(addressToks[i], out adr[i]))
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, $"SPI_SetConfig: config dictionary \"ADDRESSES\" key column {i} failed to parse as integer " +
							$"(value = {addressSTR}, column {i} = {addressToks[i]}).");
					}
					// Every start address must fit under upperLimit.
					if (adr[i] > upperLimit)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, $"SPI_SetConfig: config dictionary \"ADDRESSES\" key column {i} out of range " +
							$"(value = {addressSTR}, column {i} = {addressToks[i]}, ADDRESS_BITS = {newCfg.AddressBits}, range: 0 <= ADDRESSES[:] < {upperLimit}).");
					}
				}
				newCfg.Addresses = adr;
			}
			if (dct.TryGetValue("ROWCOUNTS", out var rowCountSTR))
			{
				var rowCntToks = _remWS.Replace(rowCountSTR, "").Split(',');

				// Compared against Addresses, which may have just been replaced above, so
				// ADDRESSES and ROWCOUNTS given together are checked against each other.
				if (newCfg.Addresses.Length != rowCntToks.Length)
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SPI_SetConfig: config dictionary \"ROWCOUNTS\" key and \"ADDRESSES\" key may not " +
						$"have different number of columns defined (ADDRESSES length = {newCfg.Addresses.Length}, ROWCOUNTS length = {rowCntToks.Length}).");
				}

				var rows = new uint[rowCntToks.Length];
				for (int i = 0; i < rowCntToks.Length; i++)
				{
					if (!uint.TryParse(rowCntToks[i], out rows[i]))
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, $"SPI_SetConfig: config dictionary \"ROWCOUNTS\" key column {i} failed to parse as integer " +
							$"(value = {rowCountSTR}, column {i} = {rowCntToks[i]}).");
					}
					// The span's last address, start + count - 1, must also fit. Example: start
					// 0x10 with 16 rows ends at 0x1F.
					if ((newCfg.Addresses[i] + rows[i] - 1) > upperLimit)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, $"SPI_SetConfig: config dictionary \"ROWCOUNTS\" key column {i} out of range " +
							$"(ADDRESSES column {i} = {newCfg.Addresses[i]}, ROWCOUNTS column {i} = {rowCntToks[i]}, ADDRESS_BITS = {newCfg.AddressBits}, " +
							$"range: 0 <= ADDRESSES[:] < {upperLimit}).");
					}
				}
				newCfg.RowCounts = rows;

				//this is to determine if two address spans defined in this cfg overlap one another
				for (int i = 0; i < newCfg.Addresses.Length; i++)
				{
					// Every ordered pair of spans is compared. A span is refused when its start or
					// its end lies strictly between the start and end of another span.
					for (int j = 0; j < newCfg.Addresses.Length; j++)
					{
						if (i != j)
						{
							if (newCfg.Addresses[i] > newCfg.Addresses[j] &&
								newCfg.Addresses[i] < (newCfg.Addresses[j] + (newCfg.RowCounts[j] - 1)))
							{
								return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SPI_SetConfig: config dictionary \"ADDRESSES\" key and \"ROWCOUNTS\" key may not define overlapping spans " +
									$"(ADDRESSES[{i}]={newCfg.Addresses[i]}, ADDRESSES[{j}]={newCfg.Addresses[j]}, ROWCOUNTS[{j}]={newCfg.Addresses[j] + (newCfg.RowCounts[j] - 1)}).");
							}
							if ((newCfg.Addresses[i] + (newCfg.RowCounts[i] - 1)) > newCfg.Addresses[j] &&
								(newCfg.Addresses[i] + (newCfg.RowCounts[i] - 1)) < (newCfg.Addresses[j] + (newCfg.RowCounts[j] - 1)))
							{
								return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SPI_SetConfig: config dictionary \"ADDRESSES\" key and \"ROWCOUNTS\" key may not define overlapping spans " +
									$"(ROWCOUNT_DISPLAY[{i}]={newCfg.RowCounts[i]}, ADDRESSES[{j}]={newCfg.Addresses[j]}, ROWCOUNTS[{j}]={newCfg.Addresses[j] + (newCfg.RowCounts[j] - 1)}).");
							}
						}
					}
				}

				//this will compare against all other configs (if any) to determine if there's overlap
				if (SPIConfigs.TryGetValue(configMessage.BusAddress, out var addr))
				{
					// Other configs on the same bus address must not contain either end of any new
					// span. The config being edited is skipped by reference, so saving it again
					// with the same spans passes.
					foreach (var c in addr.Where(c => !ReferenceEquals(c, target)))
					{
						for (int i = 0; i < newCfg.Addresses.Length; i++)
						{
							if (c.ContainsAddress(newCfg.Addresses[i]) ||
								c.ContainsAddress(newCfg.Addresses[i] + (newCfg.RowCounts[i] - 1)))
							{
								return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SPI_SetConfig: config dictionary \"ADDRESSES\" key and \"ROWCOUNTS\" key must not overlap " +
									$"any existing config spans defined for the target device (ADDRESSES = {newCfg.Addresses}, ROWCOUNTS = {newCfg.RowCounts}, existing config ADDRESSES = {c.Addresses}, ROWCOUNTS = {c.RowCounts}).");
							}
						}
					}
				}
			}

			// offsets
			if (dct.TryGetValue("ADDRESS_OFFSET", out var addressBitOffset))
			{
				if (uint.TryParse(addressBitOffset, out var o))
				{
					// The address field plus its offset must stay below TransactionBits.
					if (newCfg.AddressBits + o >= newCfg.TransactionBits)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SPI_SetConfig: config dictionary \"ADDRESS_OFFSET\" key out of range " +
							$"(ADDRESS_BITS = {newCfg.AddressBits}, ADDRESS_OFFSET = {o}, TRANSACTION_BITS = {newCfg.TransactionBits}, " +
							$"range: 0 <= ADDRESS_OFFSET < ADDRESS_BITS + ADDRESS_OFFSET < TRANSACTION_BITS).");
					}
					newCfg.AddressOffset = o;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SPI_SetConfig: config dictionary \"ADDRESS_OFFSET\" failed to parse as integer " +
						$"(value = {addressBitOffset}).");
				}
				keyPresent = true;
			}
			if (dct.TryGetValue("DATA_OFFSET", out var dataBitOffset))
			{
				if (uint.TryParse(dataBitOffset, out var o))
				{
					// The data field plus its offset may reach TransactionBits but must not go
					// past it.
					if (newCfg.DataBits + o > newCfg.TransactionBits)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SPI_SetConfig: config dictionary \"DATA_OFFSET\" key out of range " +
							$"(DATA_BITS = {newCfg.DataBits}, DATA_OFFSET = {o}, TRANSACTION_BITS = {newCfg.TransactionBits}, " +
							$"0 < DATA_OFFSET < DATA_BITS + DATA_OFFSET < TRANSACTION_BITS).");
					}
					newCfg.DataOffset = o;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SPI_SetConfig: config dictionary \"DATA_OFFSET\" failed to parse as integer " +
						$"(value = {dataBitOffset}).");
				}
				keyPresent = true;
			}
			if (dct.TryGetValue("PAGE_OFFSET", out var pageBitOffset))
			{
				if (uint.TryParse(pageBitOffset, out var o))
				{
					// PAGE_OFFSET is bounded by the same upperLimit as the addresses.
					if (o > upperLimit)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SPI_SetConfig: config dictionary \"PAGE_OFFSET\" key out of range " +
							$"(PAGE_OFFSET = {o}, 0 < PAGE_OFFSET < maximum address = {upperLimit}).");
					}
					newCfg.PageOffset = o;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SPI_SetConfig: config dictionary \"PAGE_OFFSET\" failed to parse as integer " +
						$"(value = {pageBitOffset}).");
				}
				keyPresent = true;
			}

			// These checks read the final sizes and offsets together, so they catch combinations
			// that each key's own check lets through. Example: ADDRESS_BITS 8 and DATA_BITS 16 in
			// a 16-bit transaction each pass alone, but their sum of 24 is refused.
			if (keyPresent) //only runs these checks if some kind of bit offset/quantity was changed
			{
				//check offsets/bit quantities overrunning TransactionBits
				if (newCfg.AddressBits + newCfg.DataBits > newCfg.TransactionBits)
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SPI_SetConfig: config dictionary \"ADDRESS_BITS\" + \"DATA_BITS\" " +
						$"larger than \"TRANSACTION_BITS\" (ADDRESS_BITS = {newCfg.AddressBits}, DATA_BITS = {newCfg.DataBits}, TRANSACTION_BITS = {newCfg.TransactionBits}).");
				}

				//assuming there's no overlap between address bits and data bits
				if (newCfg.AddressOffset < newCfg.DataOffset && newCfg.AddressOffset + newCfg.AddressBits > newCfg.DataOffset)
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SPI_SetConfig: config dictionary \"ADDRESS_OFFSET\" + \"ADDRESS_BITS\" " +
						$"overlaps data span (ADDRESS_BITS = {newCfg.AddressBits}, ADDRESS_OFFSET = {newCfg.AddressOffset}, DATA_OFFSET = {newCfg.DataOffset}, " +
						$"ADDRESS_OFFSET + ADDRESS_BITS = {newCfg.AddressOffset + newCfg.AddressBits} > DATA_OFFSET).");
				}
				// Each of the two overlap checks asks whether the lower field runs into the higher
				// one. Example: address offset 8 with 8 bits and data offset 0 with 8 bits pass;
				// data offset 4 with 8 bits fails, since 4 + 8 > 8.
				if (newCfg.DataOffset < newCfg.AddressOffset && newCfg.DataOffset + newCfg.DataBits > newCfg.AddressOffset)
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SPI_SetConfig: config dictionary \"DATA_OFFSET\" + \"DATA_BITS\" overlaps address span " +
						$"(DATA_BITS = {newCfg.DataBits}, DATA_OFFSET = {newCfg.DataOffset}, ADDRESS_OFFSET = {newCfg.AddressOffset}, DATA_OFFSET + DATA_BITS = {newCfg.DataOffset + newCfg.DataBits} > ADDRESS_OFFSET).");
				}
				if (newCfg.AddressOffset == newCfg.DataOffset) //ADDRESS_OFFSET and DATA_OFFSET can't be the same
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SPI_SetConfig: config dictionary \"ADDRESS_OFFSET\" and \"DATA_OFFSET\" " +
						$"keys may not be the same value (ADDRESS_OFFSET = DATA_OFFSET = {newCfg.DataOffset}).");
				}

				//check that page_offset high enough for our set of addresses (if any)
				for (int i = 0; i < newCfg.Addresses.Length; i++)
				{
					// Every start address must be at least PAGE_OFFSET.
					if (newCfg.PageOffset > newCfg.Addresses[i])
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, $"SPI_SetConfig: config dictionary \"PAGE_OFFSET\" and \"ADDRESSES\" keys result in a negative address (PAGE_OFFSET = {newCfg.PageOffset}, ADDRESSES[{i}] = {newCfg.Addresses[i]}).");
					}
				}
			}

			// masks
			ulong transactionMask;
			if (newCfg.TransactionBits == 64) //(1UL << 64) = 1UL
			{
				transactionMask = 0xFFFFFFFFFFFFFFFF;
			}
			else
			{
				// Example: 24 transaction bits give 0xFFFFFF, and each mask below is cut to that
				// width.
				transactionMask = (1UL << (int)newCfg.TransactionBits) - 1;
			}
			if (dct.TryGetValue("WRITE_MASK_AND", out var writeAndMaskSTR))
			{
				// Decimal is tried first, then hex after stripping leading '0' and 'x' characters.
				// So "0x1F" and "1F" both give 31, while "10" is read as decimal ten.
				if (ulong.TryParse(writeAndMaskSTR, out var m) || ulong.TryParse(writeAndMaskSTR.TrimStart(_hexTrim), System.Globalization.NumberStyles.HexNumber, null, out m))
				{
					newCfg.WriteMaskAND = m & transactionMask;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, $"SPI_SetConfig: config dictionary \"WRITE_MASK_AND\" key failed to parse as long (value = {writeAndMaskSTR}).");
				}
			}
			if (dct.TryGetValue("WRITE_MASK_OR", out var writeOrMaskSTR))
			{
				if (ulong.TryParse(writeOrMaskSTR, out var m) || ulong.TryParse(writeOrMaskSTR.TrimStart(_hexTrim), System.Globalization.NumberStyles.HexNumber, null, out m))
				{
					newCfg.WriteMaskOR = m & transactionMask;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SPI_SetConfig: config dictionary \"WRITE_MASK_OR\" key failed to parse as long (value = " +
						$"{writeOrMaskSTR}).");
				}
			}
			if (dct.TryGetValue("READ_MASK_AND", out var readAndMaskSTR))
			{
				if (ulong.TryParse(readAndMaskSTR, out var m) || ulong.TryParse(readAndMaskSTR.TrimStart(_hexTrim), System.Globalization.NumberStyles.HexNumber, null, out m))
				{
					newCfg.ReadMaskAND = m & transactionMask;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SPI_SetConfig: config dictionary \"READ_MASK_AND\" key failed to parse as long (value = " +
						$"{readAndMaskSTR}).");
				}
			}
			if (dct.TryGetValue("READ_MASK_OR", out var readOrMaskSTR))
			{
				if (ulong.TryParse(readOrMaskSTR, out var m) || ulong.TryParse(readOrMaskSTR.TrimStart(_hexTrim), System.Globalization.NumberStyles.HexNumber, null, out m))
				{
					newCfg.ReadMaskOR = m & transactionMask;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SPI_SetConfig: config dictionary \"READ_MASK_OR\" key failed to parse as long (value = " +
						$"{readOrMaskSTR}).");
				}
			}

			// Properties
			if (dct.TryGetValue("CLOCK_PHASE", out var clockPhase))
			{
				// Enum.TryParse accepts either a member name or its numeric value.
				if (Enum.TryParse<SPI_ClockPhase>(clockPhase, out var t))
				{
					newCfg.CPHA = t;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SPI_SetConfig: config dictionary \"CLOCK_PHASE\" key failed to parse as int " +
						$"(value = {clockPhase}).");
				}
			}
			if (dct.TryGetValue("CLOCK_POLARITY", out var clockPolarity))
			{
				if (Enum.TryParse<SPI_ClockPolarity>(clockPolarity, out var t))
				{
					newCfg.CPOL = t;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SPI_SetConfig: config dictionary \"CLOCK_POLARITY\" key failed to parse as int " +
						$"(value = {clockPolarity}).");
				}
			}
			if (dct.TryGetValue("ENDIANNESS", out var endianness))
			{
				if (Enum.TryParse<SPI_BitDirection>(endianness, out var e))
				{
					newCfg.ENDIANNESS = e;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SPI_SetConfig: config dictionary \"ENDIANNESS\" key failed to parse as int " +
						$"(value = {endianness}).");
				}
			}
			if (dct.TryGetValue("BYTE_SIZE", out var byteSize))
			{
				if (Enum.TryParse<SPI_CharacterLength>(byteSize, out var s))
				{
					newCfg.BYTESIZE = s;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SPI_SetConfig: config dictionary \"BYTE_SIZE\" key failed to parse as int " +
						$"(value = {byteSize}).");
				}
			}
			if (dct.TryGetValue("CHIP_SELECT_TYPE", out var chipSelectType))
			{
				if (Enum.TryParse<SPI_CSType>(chipSelectType, out var s))
				{
					newCfg.CSTYPE = s;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SPI_SetConfig: config dictionary \"CHIP_SELECT_TYPE\" key failed to parse as int " +
						$"(value = {chipSelectType}).");
				}
			}
			if (dct.TryGetValue("CHIP_SELECT_POLARITY", out var chipSelectPolarity))
			{
				if (Enum.TryParse<SPI_CSPolarity>(chipSelectPolarity, out var s))
				{
					newCfg.CSPOL = s;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SPI_SetConfig: config dictionary \"CHIP_SELECT_POLARITY\" key failed to parse as int " +
						$"(value = {chipSelectPolarity}).");
				}
			}
			if (dct.TryGetValue("CLOCK_RATE_HZ", out var clockRateHzSTR))
			{
				if (int.TryParse(clockRateHzSTR, out var r))
				{
					// A rate of 367 Hz gives the divider 24000000 / 367 = 65395, which still fits
					// the 16 bits SPI_Configure splits into two bytes; 366 Hz would give 65573,
					// which does not.
					if (r < 367 || r > 12000000)
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SPI_SetConfig: config dictionary \"CLOCK_RATE_HZ\" key value out of range " +
							$"(value = {r}, range: 366 < CLOCK_RATE_HZ <= 12,000,000).");
					newCfg.ClockRateHz = r;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SPI_SetConfig: config dictionary \"CLOCK_RATE_HZ\" key failed to parse as int " +
						$"(value = {clockRateHzSTR}).");
				}
			}

			// write back the config (basically join)
			if (target == null) //if this is NOT a change to an existing config, add new config; else, replace
			{
				if (SPIConfigs.TryGetValue(configMessage.BusAddress, out var ss))
				{
					ss.Add(newCfg);
				}
				else
				{
					SPIConfigs.Add(configMessage.BusAddress, new List<SPI_Config>(1) { newCfg });
				}
			}
			else
			{
				// Replacing the config at its old index keeps the list order, which decides which
				// config the address lookup finds first.
				var ss = SPIConfigs[configMessage.BusAddress];
				var ind = ss.IndexOf(target);
				ss.RemoveAt(ind);
				ss.Insert(ind, newCfg);
			}

			_SPI_Configured |= wasDirty;
			return U2AERR.OK;
		}

		/// <summary>
		/// Copies the config with the message's ConfigID into the message's dictionary through
		/// ToDict. The configured flag, the bus address and the ID are checked in that order, so
		/// the error names the first level that is missing.
		/// </summary>
		public IReturnMessage SPI_GetConfig(ConfigureProtocolMessage configMessage)
		{
			if (!_SPI_Configured)
			{
				// bus hasn't been configured.
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, "SPI_GetConfig: bus is not configured.");
			}
			var cfg = SPIFindConfig(configMessage);
			if (!SPIConfigs.ContainsKey(configMessage.BusAddress))
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED,
					$"SPI_GetConfig: no configuration exists for bus address {configMessage.BusAddress}.");
			}
			if (cfg == null)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED,
					$"SPI_GetConfig: no configuration exists for bus address {configMessage.BusAddress} at ConfigID = {configMessage.ConfigID}.");
			}
			cfg.ToDict(configMessage.Config);
			return U2AERR.OK;
		}

		/// <summary>
		/// Re-keys the whole config list from BusAddress to NewBusAddress. It refuses when the new
		/// key is already in use, so two lists are never merged.
		/// </summary>
		public IReturnMessage SPI_MoveConfig(MoveProtocolMessage moveMessage)
		{
			if (!_SPI_Configured)
			{
				// bus hasn't been configured.
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, "SPI_MoveConfig: bus is not configured.");
			}
			if (!SPIConfigs.TryGetValue(moveMessage.BusAddress, out var config))
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, $"SPI_MoveConfig: no configuration exists for bus address {moveMessage.BusAddress}.");
			}
			if (SPIConfigs.ContainsKey(moveMessage.NewBusAddress))
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_ALREADY_CONFIGURED, $"SPI_MoveConfig: another configuration exists for bus address {moveMessage.NewBusAddress}.");
			}
			// The list is added under the new key before the old key is removed. The same list
			// object moves, so the configs inside keep their IDs.
			SPIConfigs[moveMessage.NewBusAddress] = config;
			SPIConfigs.Remove(moveMessage.BusAddress);
			return U2AERR.OK;
		}

		/// <summary>
		/// Removes one config by ConfigID. A bus address whose list becomes empty is dropped, and
		/// the SPI flag is cleared once no bus address has any configs.
		/// </summary>
		public IReturnMessage SPI_DeleteConfig(ConfigureProtocolMessage configMessage)
		{
			if (!_SPI_Configured)
			{
				// bus hasn't been configured.
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, "SPI_GetConfig: bus is not configured.");
			}
			if (!SPIConfigs.TryGetValue(configMessage.BusAddress, out var config))
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, $"SPI_GetConfig: no configuration exists for bus address {configMessage.BusAddress}.");
			}
			var i = 0;
			for (; i < config.Count; i++)
			{
				if (config[i].ConfigID == configMessage.ConfigID) break;
			}
			if (i == config.Count)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED,
					$"SPI_GetConfig: no configuration exists for bus address {configMessage.BusAddress} at ConfigID = {configMessage.ConfigID}.");
			}

			config.RemoveAt(i);
			if (config.Count == 0)
			{
				SPIConfigs.Remove(configMessage.BusAddress);
			}
			if (SPIConfigs.Count == 0)
			{
				_SPI_Configured = false;
			}
			return U2AERR.OK;
		}

		/// <summary>
		/// Setting LastSPICfg to null stops the next transfer from treating a config from before
		/// the reset as still applied.
		/// </summary>
		public IReturnMessage SPI_Reset()
		{
			SPIConfigs.Clear();
			LastSPICfg = null;
			_SPI_Configured = false;
			return U2AERR.OK;
		}
		#endregion

		#region ICommunicationInterface.I2C

		/// <summary>
		/// Same first-match span lookup as the SPI version, over the I2C store.
		/// </summary>
		private I2C_Config I2CFindConfig(RegisterIOMessage m, int i)
		{
			// narrow of the config that will be used.
			if (!I2CConfigs.TryGetValue(m.BusAddress, out var configs) || configs.Count == 0)
			{
				return null;
			}

			foreach (var c in configs)
			{
				if (c.ContainsAddress(m.Address[i]))
				{
					return c;
				}
			}
			return null;
		}

		/// <summary>
		/// Same ConfigID lookup as the SPI version, over the I2C store.
		/// </summary>
		private I2C_Config I2CFindConfig(ConfigureProtocolMessage m)
		{
			if (!I2CConfigs.TryGetValue(m.BusAddress, out var configs) || configs.Count == 0)
			{
				return null;
			}
			foreach (var c in configs)
			{
				if (c.ConfigID == m.ConfigID)
				{
					return c;
				}
			}
			return null;
		}

		public int I2C_BusCount { get; }

		/// <summary>
		/// Groups writes into raw I2C transfers. A group starts with one full formatted word
		/// (TransactionBytes), and each further address adds only its DataBytes, so in a multi-byte
		/// mode consecutive registers share one transfer. A group splits on a config change, when
		/// multi-byte mode is off, when an address does not follow the previous one, or before its
		/// bytes would pass 48. combos holds the address count of each group and cfgs the config of
		/// each, at the same index.
		/// </summary>
		public IReturnMessage I2C_Write(RegisterIOMessage writes)
		{
			int nAddresses = writes.Address.Length;
			if (nAddresses == 0)
			{
				return U2AERR.OK;
			}
			var cfg = (I2C_Config)null;
			var cfgs = new List<I2C_Config>();
			var combos = new List<uint>();
			uint group_size = 0,
				mem_group_size = 0;
			ulong lastAddress = writes.Address[0] - 1; // guarantees a memory break on first iteration
			for (int i = 0; i < nAddresses; i++)
			{
				// get config
				if (cfg == null || !cfg.ContainsAddress(writes.Address[i])) //if null, pull the first in the list
				{
					cfg = I2CFindConfig(writes, i);
					if (cfg == null)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_CONFIG_LOOKUP,
							$"Write (I2C): no config for bus address \"{writes.BusAddress}\" contains address {writes.Address[i]}.");
					}
					// A config change closes the open group, so no transfer mixes two configs.
					if (mem_group_size > 0)
					{
						combos.Add(mem_group_size);
						group_size = 0;
						mem_group_size = 0;
					}
				}
				// A group's config is recorded once, when the group takes its first address.
				if (mem_group_size == 0)
				{
					cfgs.Add(cfg);
				}
				// cfgs[^1] is the config of the open group. A break here starts a new group with
				// the current address and records its config.
				if (mem_group_size > 0)
				{
					// check if need to split these into separate calls
					if (cfg.BlockMode == I2C_MultiByteMode.I2C_MultiByte_Off ||
						(cfgs[^1].BlockMode > I2C_MultiByteMode.I2C_MultiByte_Off && writes.Address[i] - 1 != lastAddress))
					{
						combos.Add(mem_group_size);
						group_size = 0;
						mem_group_size = 0;
						cfgs.Add(cfg);
					}
				}
				// set up mem_groups
				group_size += mem_group_size == 0 ? cfg.TransactionBytes : cfg.DataBytes;
				mem_group_size++;
				// Example: TransactionBytes 2, DataBytes 1 and multi-byte mode on: addresses 0x10,
				// 0x11 and 0x12 cost 2 + 1 + 1 = 4 bytes in one group. With multi-byte mode off,
				// each address closes its own group at once. The size test looks one address
				// ahead, so a group closes as soon as another DataBytes would pass 48.
				if (cfg.BlockMode == I2C_MultiByteMode.I2C_MultiByte_Off || group_size + cfg.DataBytes > MAX_BUFFER_SIZE)
				{
					//Need a full new transaction
					combos.Add(mem_group_size);
					group_size = 0;
					mem_group_size = 0;
				}
				// Remembered for the consecutive-address test on the next iteration.
				lastAddress = writes.Address[i];
			}

			// catch any leftover bytes and add to a group.
			if (mem_group_size > 0)
			{
				combos.Add(mem_group_size);
			}

			var totalWritten = 0U;
			var res = U2AERR.OK;
			// finally, send the messages.
			mem_group_size = 0;
			// j is the index of the next address to send, and mem_group_size is now reused as the
			// end index of the current group.
			var j = 0;
			for (var k = 0; k < combos.Count; k++)
			{
				cfg = cfgs[k];
				if (cfg != LastI2CCfg)
				{
					// if cfg is different from the last, then maybe waste time updating it.
					if (!cfg.MustUpdate(LastI2CCfg))
					{
						LastI2CCfg = cfg;
					}
					else
					{
						res = I2C_Configure(cfg);
						if (res.Status != USBIO.ReturnStatus.OK)
						{
							break;
						}
					}
				}
				group_size = 0;
				// Room for one AddressBytes prefix plus DataBytes per address. For the
				// three-address example above that is 3 * 1 + 1 = 4 bytes.
				var valueToSend = new byte[combos[k] * cfg.DataBytes + cfg.AddressBytes];
				//add address with copy
				var formatted = cfg.FormatWrite(writes.Address[j], writes.Data[j++]);
				// The first address's whole formatted word goes out most significant byte first.
				for (int cfgByte = (int)cfg.TransactionBytes - 1; cfgByte >= 0; cfgByte--)
				{
					valueToSend[group_size++] = (byte)(formatted >> (8 * cfgByte));
				}
				//add rest of datas with copy
				mem_group_size += combos[k];
				for (; j < mem_group_size; j++)
				{
					// Later addresses in the group add only their formatted data bytes.
					formatted = cfg.FormatData(writes.Data[j]);
					for (int pieceOfData = (int)cfg.DataBytes - 1; pieceOfData >= 0; pieceOfData--)
					{
						valueToSend[group_size++] = (byte)(formatted >> (8 * pieceOfData));
					}
				}
				// Calls the private byte-buffer overload; group_size is the number of bytes
				// actually filled.
				res = I2C_Write((ushort)writes.BusAddress, (byte)group_size, valueToSend);
				if (res.Status != USBIO.ReturnStatus.OK)
				{
					break;
				}
				// Processed counts addresses from groups whose transfer succeeded.
				totalWritten += combos[k];
			}
			writes.Processed = totalWritten;
			return res;
		}

		/// <summary>
		/// Uses the same grouping as I2C_Write, then for each group sends the formatted start
		/// address and reads DataBytes per address in one native exchange. Each value is rebuilt
		/// big-endian from its bytes and stored in Data; no masks or offsets are applied here.
		/// Processed counts addresses from groups that completed.
		/// </summary>
		public IReturnMessage I2C_Read(RegisterIOMessage reads)
		{
			int nAddresses = reads.Address.Length;
			if (nAddresses == 0)
			{
				return U2AERR.OK;
			}
			var cfg = (I2C_Config)null;
			var cfgs = new List<I2C_Config>();
			var combos = new List<uint>();
			uint group_size = 0,
				mem_group_size = 0;
			ulong lastAddress = reads.Address[0] - 1; // guarantees a memory break on first iteration
			for (int i = 0; i < nAddresses; i++)
			{
				// get config
				if (cfg == null || !cfg.ContainsAddress(reads.Address[i]))
				{
					cfg = I2CFindConfig(reads, i);
					if (cfg == null)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_CONFIG_LOOKUP,
							$"Read (I2C): no config for bus address \"{reads.BusAddress}\" contains address {reads.Address[i]}.");
					}
					if (mem_group_size > 0)
					{
						combos.Add(mem_group_size);
						group_size = 0;
						mem_group_size = 0;
					}
				}
				if (mem_group_size == 0)
				{
					cfgs.Add(cfg);
				}
				if (mem_group_size > 0)
				{
					// check if need to split these into separate calls
					if (cfg.BlockMode == I2C_MultiByteMode.I2C_MultiByte_Off ||
						(cfgs[^1].BlockMode > I2C_MultiByteMode.I2C_MultiByte_Off && reads.Address[i] - 1 != lastAddress))
					{
						combos.Add(mem_group_size);
						group_size = 0;
						mem_group_size = 0;
						cfgs.Add(cfg);
					}
				}
				// set up mem_groups
				group_size += mem_group_size == 0 ? cfg.TransactionBytes : cfg.DataBytes;
				mem_group_size++;

				if (cfg.BlockMode == I2C_MultiByteMode.I2C_MultiByte_Off || group_size + cfg.DataBytes > MAX_BUFFER_SIZE)
				{
					//Need a full new transaction
					combos.Add(mem_group_size);
					group_size = 0;
					mem_group_size = 0;
				}
				lastAddress = reads.Address[i];
			}

			// catch any leftover bytes and add to a group.
			if (mem_group_size > 0)
			{
				combos.Add(mem_group_size);
			}

			var res = U2AERR.OK;
			var totalCompleted = 0U;
			// finally, send the messages.
			var i0 = 0;
			for (int combinationIdx = 0; combinationIdx < combos.Count; combinationIdx++)
			{
				cfg = cfgs[combinationIdx];
				if (cfg != LastI2CCfg)
				{
					// if cfg is different from the last, then maybe waste time updating it.
					if (!cfg.MustUpdate(LastI2CCfg))
					{
						LastI2CCfg = cfg;
					}
					else
					{
						res = I2C_Configure(cfg);
						if (res.Status != USBIO.ReturnStatus.OK)
						{
							break;
						}
					}
				}
				// Example: a group of 4 addresses with 2 data bytes each reads 8 bytes.
				var bytesToRead = combos[combinationIdx] * cfg.DataBytes;
				// setup for read.
				var valueReceived = new byte[bytesToRead];
				// Only the group's first address is sent; the grouping keeps multi-address groups
				// consecutive.
				var formatted = cfg.FormatAddress(reads.Address[i0]);
				// With AddressBytes 0, the helper does a plain read without sending a register
				// address.
				res = I2C_WriteThenRead((ushort)reads.BusAddress, (ushort)formatted, (byte)cfg.AddressBytes, (byte)bytesToRead, valueReceived);
				if (res.Status != USBIO.ReturnStatus.OK)
				{
					break;
				}
				// totalCompleted also serves as the end index for the unpack loop, since i0 walks
				// the same address order.
				totalCompleted = totalCompleted + combos[combinationIdx];
				int valBytesFormatted = 0;
				for (; i0 < totalCompleted; i0++)
				{
					formatted = 0;
					for (int cfgByte = (int)cfg.DataBytes - 1; cfgByte >= 0; cfgByte--)
					{
						// Example: bytes 0x01 0x02 with DataBytes 2 give 0x0102.
						formatted |= (ulong)valueReceived[valBytesFormatted++] << (8 * cfgByte);
					}

					reads.Data[i0] = formatted;
				}
			}

			reads.Processed = totalCompleted;
			return res;
		}

		/// <summary>
		/// Probes each bus address from LowerLimit to UpperLimit with a one-byte raw read, using
		/// the bus settings already applied. A non-negative result counts as a device, and
		/// TakeFirst stops at the first hit. The list of found addresses is returned with OK even
		/// when it is empty.
		/// </summary>
		public IReturnMessage I2C_Scan(ScanProtocolMessage scanMessage)
		{
			if (!_I2C_Configured)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, "I2C_GetConfig: bus is not configured.");
			}
			/* Devices cannot have an address of 0x78 - 0x7F, so I2C_RawRead returns an error.  To support scan, any error code < 0 is considered "no device".*/
			var foundAddresses = new List<uint>();
			var data = new byte[1];
			for (uint i = scanMessage.LowerLimit; i <= scanMessage.UpperLimit; i++)
			{
				// The cast to ushort keeps the low 16 bits of the loop value.
				if (U2AI2C_RawRead(_handle, (ushort)i, 1, data) >= 0)
				{
					foundAddresses.Add(i);
					if (scanMessage.TakeFirst)
					{
						break;
					}
				}
			}
			scanMessage.FoundAddresses = foundAddresses.ToArray();
			return U2AERR.OK;
		}

		/// <summary>
		/// Works like SPI_SetConfig on a copy, but sizes are in bytes and ADDRESSES needs ROWCOUNTS
		/// in the same call. It also reads BUS_ADDRESS, the address length, the clock speed, the
		/// pull-ups and the multi-byte mode. Any failure returns before the store is touched.
		/// </summary>
		public IReturnMessage I2C_SetConfig(ConfigureProtocolMessage configMessage)
		{
			bool wasDirty = true;
			var target = I2CFindConfig(configMessage);
			var newCfg = target?.Copy() ?? new I2C_Config(configMessage);
			var dct = configMessage.Config;
			bool keyPresent = false;

			// basic properties
			if (dct.TryGetValue("PAGE_INDEX", out var pageIndexSTR))
			{
				if (uint.TryParse(pageIndexSTR, out var b))
				{
					newCfg.PageIndex = b;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "I2C_SetConfig: config dictionary \"PAGE_INDEX\" failed to parse as integer " +
						$"(value = {pageIndexSTR}).");
				}
			}
			if (dct.TryGetValue("PAGE_BITS", out var pageBitsSTR))
			{
				if (uint.TryParse(pageBitsSTR, out var b))
				{
					newCfg.PageBits = b;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "I2C_SetConfig: config dictionary \"PAGE_BITS\" failed to parse as integer " +
						$"(value = {pageBitsSTR}).");
				}
			}
			if (dct.TryGetValue("TRANSACTION_BYTES", out var transactionBytesSTR))
			{
				if (uint.TryParse(transactionBytesSTR, out var b))
				{
					// Capped at 8 bytes so that a word fits the 64-bit values used for packing and
					// masking.
					if (b > 8)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "I2C_SetConfig: config dictionary \"TRANSACTION_BYTES\" key out of range " +
							$"(TRANSACTION_BYTES = {b}, range: 0 < TRANSACTION_BYTES <= 8).");
					}
					newCfg.TransactionBytes = b;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "I2C_SetConfig: config dictionary \"TRANSACTION_BYTES\" failed to parse as integer " +
						$"(value = {transactionBytesSTR}).");
				}
				keyPresent = true;
			}
			if (dct.TryGetValue("ADDRESS_BYTES", out var addressBytesSTR))
			{
				if (uint.TryParse(addressBytesSTR, out var b))
				{
					// At most 4 address bytes, and no more than the transaction holds.
					if (b > newCfg.TransactionBytes || b > 4)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "I2C_SetConfig: config dictionary \"ADDRESS_BYTES\" key out of range " +
							$"(ADDRESS_BYTES = {b}, TRANSACTION_BYTES = {newCfg.TransactionBytes}, range: 0 < ADDRESS_BYTES <= TRANSACTION_BYTES and ADDRESS_BYTES <= 4).");
					}
					newCfg.AddressBytes = b;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "I2C_SetConfig: config dictionary \"ADDRESS_BYTES\" failed to parse as integer " +
						$"(value = {addressBytesSTR}).");
				}
				keyPresent = true;
			}

			// Largest register address: 8 bits per address byte plus PAGE_BITS. Example: 1 address
			// byte with no page bits gives 255, and 4 address bytes use uint.MaxValue directly. It
			// is computed before DATA_BYTES is read, so only address-related keys affect it.
			var upperLimit = (int)newCfg.AddressBytes == 4 ? uint.MaxValue : (uint)((1 << (8 * (int)newCfg.AddressBytes + (int)newCfg.PageBits)) - 1);
			if (dct.TryGetValue("ADDRESSES", out var addressSTR))
			{
				// Requiring ROWCOUNTS here means ADDRESSES is never replaced without new row
				// counts.
				if (!dct.ContainsKey("ROWCOUNTS"))
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_MISSING_KEY, "I2C_SetConfig: config dictionary \"ROWCOUNTS\" key missing; must be defined if \"ADDRESSES\" is defined.");
				}
				var addressToks = _remWS.Replace(addressSTR, "").Split(',');

				var adr = new uint[addressToks.Length];
				for (int i = 0; i < addressToks.Length; i++)
				{
					if (!uint.TryParse(addressToks[i], out adr[i]))
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, $"I2C_SetConfig: config dictionary \"ADDRESSES\" key column {i} failed to parse as integer " +
							$"(value = {addressSTR}, column {i} = {addressToks[i]}).");
					}
					if (adr[i] > upperLimit)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, $"I2C_SetConfig: config dictionary \"ADDRESSES\" key column {i} out of range " +
							$"(value = {addressSTR}, column {i} = {addressToks[i]}, ADDRESS_BYTES = {newCfg.AddressBytes}, range: 0 <= ADDRESSES[:] < {upperLimit}).");
					}
				}
				newCfg.Addresses = adr;
			}
			if (dct.TryGetValue("ROWCOUNTS", out var rowCountSTR))
			{
				// we know that if ADDRESSES exists in this function and ROWCOUNTS doesn't, there was an error (return earlier). Likewise, ROWCOUNTS may not exist if it has existed before.
				var rowCntToks = _remWS.Replace(rowCountSTR, "").Split(',');
				var rows = new uint[rowCntToks.Length];
				// The row-count list must match the address list, whether ADDRESSES came in this
				// call or was stored earlier.
				if (newCfg.Addresses.Length != rowCntToks.Length)
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "I2C_SetConfig: config dictionary \"ROWCOUNTS\" key and \"ADDRESSES\" key may not have " +
						$"different number of columns defined (ADDRESSES length = {newCfg.Addresses.Length}, ROWCOUNTS length = {rows.Length}).");
				}
				for (int i = 0; i < rowCntToks.Length; i++)
				{
					if (!uint.TryParse(rowCntToks[i], out rows[i]))
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, $"I2C_SetConfig: config dictionary \"ROWCOUNTS\" key column {i} failed to parse as integer " +
							$"(value = {rowCountSTR}, column {i} = {rowCntToks[i]}).");
					}
					// possible values: (0 :: (2^8B * 2^page) - 1).
					if ((newCfg.Addresses[i] + rows[i] - 1) > upperLimit)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, $"I2C_SetConfig: config dictionary \"ROWCOUNTS\" key column {i} out of range " +
							$"(ADDRESSES column {i} = {newCfg.Addresses[i]}, ROWCOUNTS column {i} = {rowCntToks[i]}, ADDRESS_BITS = {newCfg.AddressBytes}, " +
							$"range: 0 <= ADDRESSES[:] < {upperLimit}).");
					}
				}
				newCfg.RowCounts = rows;

				// j and k walk all ordered pairs of spans. A..A1 and B..B1 are inclusive spans,
				// and a start or end strictly inside the other span is refused. Example: spans
				// 0..15 and 8..11 fail, because 8 lies between 0 and 15.
				for (int j = 0; j < newCfg.Addresses.Length; j++)
				{
					uint A = newCfg.Addresses[j];
					uint A1 = A + (newCfg.RowCounts[j] - 1);
					for (int k = 0; k < newCfg.Addresses.Length; k++)
					{
						if (j != k)
						{
							uint B = newCfg.Addresses[k];
							uint B1 = B + (newCfg.RowCounts[k] - 1);
							if (A > B && A < B1)
							{
								return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "I2C_SetConfig: config dictionary \"ADDRESSES\" key and \"ROWCOUNTS\" key may not define " +
									$"overlapping spans (ADDRESSES[{j}]={newCfg.Addresses[j]}, ADDRESSES[{k}]={newCfg.Addresses[k]}, ROWCOUNTS[{k}]={newCfg.RowCounts[k]} (resulting in end address {B1}).");
							}
							if (A1 > B && A1 < B1)
							{
								return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "I2C_SetConfig: config dictionary \"ADDRESSES\" key and \"ROWCOUNTS\" key may not define " +
								  $"overlapping spans (ADDRESSES[{j}]={newCfg.Addresses[j]}, ROWCOUNT_DISPLAY[{j}]={newCfg.RowCounts[j]} (resulting in end address {A1}), ADDRESSES[{k}]={newCfg.Addresses[k]}, ROWCOUNTS[{k}]={newCfg.RowCounts[k]} (resulting in end address {B1}).");
							}
						}
					}
				}
				// Spans of other configs on this bus address are checked against both ends of each
				// new span; the config being edited is skipped by reference.
				if (I2CConfigs.TryGetValue(configMessage.BusAddress, out var configs))
				{
					foreach (var cfg in configs.Where(c => !ReferenceEquals(c, target)))
					{
						for (int j = 0; j < newCfg.Addresses.Length; j++)
						{
							if (cfg.ContainsAddress(newCfg.Addresses[j]) ||
								cfg.ContainsAddress(newCfg.Addresses[j] + (newCfg.RowCounts[j] - 1)))
							{
								return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "I2C_SetConfig: config dictionary \"ADDRESSES\" key and \"ROWCOUNTS\" " +
									$"key must not overlap any existing config spans defined for the target device (ADDRESSES = {newCfg.Addresses}, ROWCOUNTS = {newCfg.RowCounts}, " +
									$"existing config ADDRESSES = {cfg.Addresses}, ROWCOUNTS = {cfg.RowCounts}).");
							}
						}
					}
				}
			}

			if (dct.TryGetValue("DATA_BYTES", out var dataBytesSTR))
			{
				if (uint.TryParse(dataBytesSTR, out var b))
				{
					// DATA_BYTES must be from 1 to 8 and fit in the transaction.
					if (b == 0 || b > newCfg.TransactionBytes || b > 8)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "I2C_SetConfig: config dictionary \"DATA_BYTES\" key out of range " +
							$"(DATA_BYTES = {b}, TRANSACTION_BYTES = {newCfg.TransactionBytes}, range: 0 < DATA_BYTES <= TRANSACTION_BYTES and DATA_BYTES <= 8).");
					}
					newCfg.DataBytes = b;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "I2C_SetConfig: config dictionary \"DATA_BYTES\" failed to parse as integer " +
						$"(value = {dataBytesSTR}).");
				}
				keyPresent = true;
			}

			// offsets
			if (dct.TryGetValue("ADDRESS_BYTE_OFFSET", out var addressByteOffset))
			{
				if (uint.TryParse(addressByteOffset, out var o))
				{
					// The address offset plus ADDRESS_BYTES may reach TRANSACTION_BYTES but must
					// not go past it.
					if (newCfg.AddressBytes + o > newCfg.TransactionBytes)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "I2C_SetConfig: config dictionary \"ADDRESS_BYTE_OFFSET\" key out of " +
							$"range (ADDRESS_BYTES = {newCfg.AddressBytes}, ADDRESS_BYTE_OFFSET = {o}, TRANSACTION_BYTES = {newCfg.TransactionBytes}, " +
							$"range: 0 <= ADDRESS_BYTE_OFFSET < ADDRESS_BYTES + ADDRESS_BYTE_OFFSET <= TRANSACTION_BYTES).");
					}
					newCfg.AddressByteOffset = o;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "I2C_SetConfig: config dictionary \"ADDRESS_BYTE_OFFSET\" failed to parse as integer " +
						$"(value = {addressByteOffset}).");
				}
				keyPresent = true;
			}
			if (dct.TryGetValue("DATA_BYTE_OFFSET", out var dataByteOffset))
			{
				if (uint.TryParse(dataByteOffset, out var o))
				{
					if (newCfg.DataBytes + o > newCfg.TransactionBytes)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "I2C_SetConfig: config dictionary \"DATA_BYTE_OFFSET\" key out of range " +
							$"(DATA_BYTES = {newCfg.DataBytes}, DATA_BYTE_OFFSET = {o}, TRANSACTION_BYTES = {newCfg.TransactionBytes}, " +
							$"0 < DATA_BYTE_OFFSET < DATA_BYTES + DATA_BYTE_OFFSET < TRANSACTION_BYTES).");
					}
					newCfg.DataByteOffset = o;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "I2C_SetConfig: config dictionary \"DATA_BYTE_OFFSET\" failed to parse as integer " +
						$"(value = {dataByteOffset}).");
				}
				keyPresent = true;
			}
			if (dct.TryGetValue("PAGE_OFFSET", out var pageByteOffset))
			{
				if (uint.TryParse(pageByteOffset, out var o))
				{
					if (o > upperLimit)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "I2C_SetConfig: config dictionary \"PAGE_OFFSET\" key out of range " +
							$"(PAGE_OFFSET = {o}, 0 < PAGE_OFFSET < maximum address = {upperLimit}).");
					}
					newCfg.PageOffset = o;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "I2C_SetConfig: config dictionary \"PAGE_OFFSET\" failed to parse as integer " +
						$"(value = {pageByteOffset}).");
				}
				keyPresent = true;
			}

			// Same combined checks as the SPI version, counted in bytes. Example: 1 address byte
			// at offset 0 and 1 data byte at offset 1 in a 2-byte transaction pass.
			if (keyPresent)
			{
				//check offsets/bit quantities overrunning TransactionBytes
				if (newCfg.AddressBytes + newCfg.DataBytes > newCfg.TransactionBytes)
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "I2C_SetConfig: config dictionary \"ADDRESS_BYTES\" + \"DATA_BYTES\" " +
						$"larger than \"TRANSACTION_BYTES\" (ADDRESS_BYTES = {newCfg.AddressBytes}, DATA_BYTES = {newCfg.DataBytes}, TRANSACTION_BYTES = {newCfg.TransactionBytes}).");
				}
				//assuming there's no overlap between address bits and data bits
				if (newCfg.AddressByteOffset < newCfg.DataByteOffset && newCfg.AddressByteOffset + newCfg.AddressBytes > newCfg.DataByteOffset)
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "I2C_SetConfig: config dictionary \"ADDRESS_BYTE_OFFSET\" + \"ADDRESS_BYTES\" " +
					  $"overlaps data span (ADDRESS_BYTES = {newCfg.AddressBytes}, ADDRESS_BYTE_OFFSET = {newCfg.AddressByteOffset}, DATA_BYTE_OFFSET = {newCfg.DataByteOffset}, " +
					  $"ADDRESS_BYTE_OFFSET + ADDRESS_BYTES = {newCfg.AddressByteOffset + newCfg.AddressBytes} > DATA_BYTE_OFFSET).");
				}
				if (newCfg.DataByteOffset < newCfg.AddressByteOffset && newCfg.DataByteOffset + newCfg.DataBytes > newCfg.AddressByteOffset)
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "I2C_SetConfig: config dictionary \"DATA_BYTE_OFFSET\" + \"DATA_BYTES\" " +
						$"overlaps address span (DATA_BYTES = {newCfg.DataBytes}, DATA_BYTE_OFFSET = {newCfg.DataByteOffset}, ADDRESS_BYTE_OFFSET = {newCfg.AddressByteOffset}, " +
						$"DATA_BYTE_OFFSET + DATA_BYTES = {newCfg.DataByteOffset + newCfg.DataBytes} > ADDRESS_BYTE_OFFSET).");
				}
				if (newCfg.AddressByteOffset == newCfg.DataByteOffset) //ADDRESS_BYTE_OFFSET and DATA_BYTE_OFFSET can't be the same
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "I2C_SetConfig: config dictionary \"ADDRESS_BYTE_OFFSET\" and \"DATA_BYTE_OFFSET\" " +
						$"keys may not be the same value (ADDRESS_BYTE_OFFSET = DATA_BYTE_OFFSET = {newCfg.DataByteOffset}).");
				}
				//check that PageBitOffset high enough for our set of addresses (if any)
				for (int i = 0; i < newCfg.Addresses.Length; i++)
				{
					if (newCfg.Addresses[i] < newCfg.PageOffset)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, $"I2C_SetConfig: config dictionary \"PAGE_OFFSET\" and \"ADDRESSES\" keys result in a negative address (PAGE_OFFSET = {newCfg.PageOffset}, ADDRESSES[{i}] = {newCfg.Addresses[i]}).");
					}
				}
			}

			// masks
			ulong transactionMask;
			if (newCfg.TransactionBytes == 8) //(1UL << 64) = 1UL
			{
				transactionMask = 0xFFFFFFFFFFFFFFFF;
			}
			else
			{
				// Example: 2 transaction bytes give 0xFFFF, and each mask below is cut to that
				// width.
				transactionMask = (1UL << (8 * (int)newCfg.TransactionBytes)) - 1;
			}

			if (dct.TryGetValue("WRITE_MASK_AND", out var writeAndMaskSTR))
			{
				if (ulong.TryParse(writeAndMaskSTR, out var m) || ulong.TryParse(writeAndMaskSTR.TrimStart(_hexTrim), System.Globalization.NumberStyles.HexNumber, null, out m))
				{
					newCfg.WriteMaskAND = m & transactionMask;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, $"I2C_SetConfig: config dictionary \"WRITE_MASK_AND\" key failed to parse as long (value = {writeAndMaskSTR}).");
				}
			}
			if (dct.TryGetValue("WRITE_MASK_OR", out var writeOrMaskSTR))
			{
				if (ulong.TryParse(writeOrMaskSTR, out var m) || ulong.TryParse(writeOrMaskSTR.TrimStart(_hexTrim), System.Globalization.NumberStyles.HexNumber, null, out m))
				{
					newCfg.WriteMaskOR = m & transactionMask;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "I2C_SetConfig: config dictionary \"WRITE_MASK_OR\" key failed to parse as long (value = " +
						$"{writeOrMaskSTR}).");
				}
			}
			if (dct.TryGetValue("READ_MASK_AND", out var readAndMaskSTR))
			{
				if (ulong.TryParse(readAndMaskSTR, out var m) || ulong.TryParse(readAndMaskSTR.TrimStart(_hexTrim), System.Globalization.NumberStyles.HexNumber, null, out m))
				{
					newCfg.ReadMaskAND = m & transactionMask;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "I2C_SetConfig: config dictionary \"READ_MASK_AND\" key failed to parse as long (value = " +
						$"{readAndMaskSTR}).");
				}
			}
			if (dct.TryGetValue("READ_MASK_OR", out var readOrMaskSTR))
			{
				if (ulong.TryParse(readOrMaskSTR, out var m) || ulong.TryParse(readOrMaskSTR.TrimStart(_hexTrim), System.Globalization.NumberStyles.HexNumber, null, out m))
				{
					newCfg.ReadMaskOR = m & transactionMask;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "I2C_SetConfig: config dictionary \"READ_MASK_OR\" key failed to parse as long (value = " +
						$"{readOrMaskSTR}).");
				}
			}
			if (dct.TryGetValue("BUS_ADDRESS", out var busAddressSTR))
			{
				// BUS_ADDRESS is stored on the config itself, separate from the message's
				// BusAddress that keys the store. Decimal is tried before hex.
				if (ushort.TryParse(busAddressSTR, out var a) || ushort.TryParse(busAddressSTR.TrimStart(_hexTrim), System.Globalization.NumberStyles.HexNumber, null, out a))
				{
					newCfg.BusAddress = a;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "I2C_SetConfig: config dictionary \"BUS_ADDRESS\" key failed to parse as ushort " +
						$"(value = {busAddressSTR}).");
				}
			}
			if (dct.TryGetValue("BUS_ADDRESS_LENGTH", out var busAddressLength))
			{
				if (Enum.TryParse<I2C_AddressLength>(busAddressLength, out var s))
				{
					newCfg.BusAddressLength = s;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "I2C_SetConfig: config dictionary \"BUS_ADDRESS_LENGTH\" key failed to parse as int " +
						$"(value = {busAddressLength}).");
				}
			}
			if (dct.TryGetValue("CLOCK_RATE", out var clockRateSTR))
			{
				// CLOCK_RATE takes an I2C_Speed name or value, which I2C_Configure passes to the
				// native control call.
				if (Enum.TryParse<I2C_Speed>(clockRateSTR, out var s))
				{
					newCfg.ClockRate = s;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "I2C_SetConfig: config dictionary \"CLOCK_RATE\" key failed to parse as int " +
						$"(value = {clockRateSTR}).");
				}

			}
			if (dct.TryGetValue("PULLUPS", out var pullupsSTR))
			{
				if (Enum.TryParse<I2C_PullUps>(pullupsSTR, out var s))
				{
					newCfg.Pullups = s;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "I2C_SetConfig: config dictionary \"PULLUPS\" key failed to parse as int " +
						$"(value = {pullupsSTR}).");
				}

			}
			if (dct.TryGetValue("MULTI_BYTE_MODE", out var blockModeSTR))
			{
				if (Enum.TryParse<I2C_MultiByteMode>(blockModeSTR, out var s))
				{
					newCfg.BlockMode = s;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "I2C_SetConfig: config dictionary \"MULTI_BYTE_MODE\" key failed to parse as int " +
						$"(value = {blockModeSTR}).");
				}

			}

			// write back the config (basically join)
			if (target == null) //Config is new
			{
				if (I2CConfigs.TryGetValue(configMessage.BusAddress, out var configs))
				{
					configs.Add(newCfg);
				}
				else
				{
					I2CConfigs.Add(configMessage.BusAddress, new List<I2C_Config>(1) { newCfg });
				}
			}
			else //Config has been modified
			{
				var configs = I2CConfigs[configMessage.BusAddress];
				var ind = configs.IndexOf(target);
				configs.RemoveAt(ind);
				configs.Insert(ind, newCfg);
			}

			_I2C_Configured |= wasDirty;
			return U2AERR.OK;
		}

		/// <summary>
		/// Unlike the SPI version, this tests whether any I2C config exists rather than checking
		/// the configured flag; the bus-address and ID checks are the same.
		/// </summary>
		public IReturnMessage I2C_GetConfig(ConfigureProtocolMessage configMessage)
		{
			if (I2CConfigs.Count == 0)
			{
				// bus hasn't been configured.
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, "I2C_GetConfig: is not configured.");
			}
			var cfg = I2CFindConfig(configMessage);
			if (!I2CConfigs.ContainsKey(configMessage.BusAddress))
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED,
					$"I2C_GetConfig: no configuration exists for bus address {configMessage.BusAddress}.");
			}
			if (cfg == null)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED,
					$"I2C_GetConfig: no configuration exists for bus address {configMessage.BusAddress} at ConfigID = {configMessage.ConfigID}.");
			}
			cfg.ToDict(configMessage.Config);
			return U2AERR.OK;
		}

		/// <summary>
		/// Same re-keying rules as SPI_MoveConfig: the whole list moves, and an occupied target
		/// refuses the move.
		/// </summary>
		public IReturnMessage I2C_MoveConfig(MoveProtocolMessage moveMessage)
		{
			if (!_I2C_Configured)
			{
				// bus hasn't been configured.
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, "I2C_MoveConfig: bus is not configured.");
			}
			if (!I2CConfigs.TryGetValue(moveMessage.BusAddress, out var config))
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, $"I2C_MoveConfig: no configuration exists for bus address {moveMessage.BusAddress}.");
			}
			if (I2CConfigs.ContainsKey(moveMessage.NewBusAddress))
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_ALREADY_CONFIGURED, $"I2C_MoveConfig: another configuration exists for bus address {moveMessage.NewBusAddress}.");
			}
			I2CConfigs[moveMessage.NewBusAddress] = config;
			I2CConfigs.Remove(moveMessage.BusAddress);
			return U2AERR.OK;
		}

		/// <summary>
		/// Same removal rules as SPI_DeleteConfig, clearing the I2C flag once the store is empty.
		/// </summary>
		public IReturnMessage I2C_DeleteConfig(ConfigureProtocolMessage configMessage)
		{
			if (!_I2C_Configured)
			{
				// bus hasn't been configured.
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, "I2C_GetConfig: bus is not configured.");
			}
			if (!I2CConfigs.TryGetValue(configMessage.BusAddress, out var config))
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, $"I2C_GetConfig: no configuration exists for bus address {configMessage.BusAddress}.");
			}
			var i = 0;
			for (; i < config.Count; i++)
			{
				if (config[i].ConfigID == configMessage.ConfigID) break;
			}
			if (i == config.Count)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED,
					$"I2C_GetConfig: no configuration exists for bus address {configMessage.BusAddress} at ConfigID = {configMessage.ConfigID}.");
			}

			config.RemoveAt(i);
			if (config.Count == 0)
			{
				I2CConfigs.Remove(configMessage.BusAddress);
			}
			if (I2CConfigs.Count == 0)
			{
				_I2C_Configured = false;
			}
			return U2AERR.OK;
		}

		/// <summary>
		/// Clears the I2C store and forgets the cached config, so the next transfer cannot rely on
		/// the old settings.
		/// </summary>
		public IReturnMessage I2C_Reset()
		{
			I2CConfigs.Clear();
			LastI2CCfg = null;
			_I2C_Configured = false;
			return U2AERR.OK;
		}

		#endregion

		#region ICommunicationInterface.OWI

		// Alias, really, but needed for interface
		public int OWI_BusCount { get; }

		/// <summary>
		/// Same first-match span lookup as the SPI version, over the OWI store.
		/// </summary>
		private OWI_Config OWIFindConfig(RegisterIOMessage m, int index)
		{
			if (!OWIConfigs.TryGetValue(m.BusAddress, out var configs) || configs.Count == 0)
			{
				return null;
			}
			foreach (var c in configs)
			{
				if (c.ContainsAddress(m.Address[index]))
				{
					return c;
				}
			}
			return null;
		}

		private OWI_Config OWIFindConfig(ConfigureProtocolMessage m)
		{
			if (!OWIConfigs.TryGetValue(m.BusAddress, out var configs) || configs.Count == 0)
			{
				return null;
			}
			foreach (var c in configs)
			{
				if (c.ConfigID == m.ConfigID)
				{
					return c;
				}
			}
			return null;
		}

		/// <summary>
		/// Sends each address as its own transaction over SPI. The formatted word is expanded to
		/// one byte per bit, OWI_1 or OWI_0, so TransactionBits bytes go out for each address. The
		/// bus is reconfigured with the fixed OWI settings when the config changes. Processed
		/// counts the addresses sent before any failure.
		/// </summary>
		public IReturnMessage OWI_Write(RegisterIOMessage writes)
		{
			int nAddresses = writes.Address.Length;
			if (nAddresses == 0)
			{
				return U2AERR.OK;
			}

			OWI_Config cfg = OWIFindConfig(writes, 0);
			var cs_cfgs = new List<OWI_Config>(nAddresses);

			for (int i = 0; i < nAddresses; i++)
			{
				// get config
				if (cfg == null || !cfg.ContainsAddress(writes.Address[i]))
				{
					cfg = OWIFindConfig(writes, i);
					if (cfg == null)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_CONFIG_LOOKUP,
							$"Write: no OWI config for bus address {writes.BusAddress} contains address {writes.Address[i]}.");
					}
				}
				cs_cfgs.Add(cfg);
			}
			// OWI_SetConfig caps TransactionBits at 48, so one word's bytes fit this buffer.
			var valueToSend = new byte[MAX_BUFFER_SIZE];
			var cnt = 0U;
			var res = U2AERR.OK;
			for (uint i = 0; i < nAddresses; i++)
			{
				cfg = cs_cfgs[(int)i];
				if (cfg != LastOWICfg)
				{
					// if cfg is different from the last, then maybe waste time updating it.
					if (!cfg.MustUpdate(LastOWICfg))
					{
						LastOWICfg = cfg;
					}
					else
					{
						// This is the OWI overload of SPI_Configure: a fixed SPI mode with this
						// config's chip select and clock.
						res = SPI_Configure(cfg);
						if (res.Status != USBIO.ReturnStatus.OK)
						{
							break;
						}
					}
				}
				//SPI sends bits MSB first.  Pack data to match MSB to first bit written (TransactionBits).
				var transaction = cfg.FormatWrite(writes.Address[i], writes.Data[i]);
				// The mask starts at the word's top bit. Example: TransactionBits 3 and the word
				// 0b101 send OWI_1, OWI_0, OWI_1.
				var mask = 1UL << ((int)cfg.TransactionBits - 1);
				var cnt2 = 0U;
				for (; mask > 0; mask >>= 1)
				{
					valueToSend[cnt2++] = (transaction & mask) == 0 ? OWI_0 : OWI_1;
				}

				// cnt2 now equals TransactionBits.
				res = SPI_WriteAndRead(writes.BusAddress, (byte)cnt2, valueToSend);
				if (res.Status != USBIO.ReturnStatus.OK)
				{
					break;
				}
				cnt++;
			}
			writes.Processed = cnt;
			return res;
		}

		/// <summary>
		/// Works like OWI_Write but formats with FormatRead, then takes the result from the bytes
		/// clocked back into ValToRx. Bit 0 of each returned byte is one bit. The DataBits bytes
		/// ending DataOffset bytes before the end of the transaction form the value, with the first
		/// of them as its highest bit.
		/// </summary>
		public IReturnMessage OWI_Read(RegisterIOMessage reads)
		{
			int nAddresses = reads.Address.Length;
			if (nAddresses == 0)
			{
				return U2AERR.OK;
			}

			OWI_Config cfg = OWIFindConfig(reads, 0);
			var cs_cfgs = new List<OWI_Config>(nAddresses);

			for (int i = 0; i < nAddresses; i++)
			{
				// get config
				if (cfg == null || !cfg.ContainsAddress(reads.Address[i]))
				{
					cfg = OWIFindConfig(reads, i);
					if (cfg == null)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_CONFIG_LOOKUP,
							$"Read: no SPI config for bus address \"{reads.BusAddress}\" contains address {reads.Address[i]}.");
					}
				}
				cs_cfgs.Add(cfg);
			}
			var ValToRx = new byte[MAX_BUFFER_SIZE];
			var cnt = 0U;
			var res = U2AERR.OK;
			for (uint i = 0; i < nAddresses; i++)
			{
				cfg = cs_cfgs[(int)i];
				if (cfg != LastOWICfg)
				{
					// if cfg is different from the last, then maybe waste time updating it.
					if (!cfg.MustUpdate(LastOWICfg))
					{
						LastOWICfg = cfg;
					}
					else
					{
						res = SPI_Configure(cfg);
						if (res.Status != USBIO.ReturnStatus.OK)
						{
							break;
						}
					}
				}
				var transaction = cfg.FormatRead(reads.Address[i], reads.Data[i]);
				var mask = 1UL << ((int)cfg.TransactionBits - 1);
				var cnt2 = 0U;
				for (; mask > 0; mask >>= 1)
				{
					ValToRx[cnt2++] = ((transaction & mask) == 0) ? OWI_0 : OWI_1;
				}

				res = SPI_WriteAndRead(reads.BusAddress, (byte)cnt2, ValToRx);
				if (res.Status != USBIO.ReturnStatus.OK)
				{
					break;
				}
				ulong val = 0;
				// Example: TransactionBits 16, DataOffset 0 and DataBits 8 take bytes 8 to 15;
				// with DataOffset 2 they take bytes 6 to 13.
				var end = cfg.TransactionBits - cfg.DataOffset;
				for (uint j = end - cfg.DataBits; j < end; j++)
				{
					val <<= 1;
					// Only the lowest bit of each returned byte is used.
					val |= ((ulong)ValToRx[j] & 1UL);
				}
				reads.Data[i] = val;
				cnt++;
			}

			reads.Processed = cnt;
			return res;
		}

		/// <summary>
		/// Sends a raw sequence of modeBitCount bits from modeSequence, top bit first, one OWI_1 or
		/// OWI_0 byte per bit, after applying cfg the same way the transfer methods do. The count
		/// is capped at 48 so the bytes fit the buffer. A count of 0 gives a zero mask and passes 0
		/// bytes to the exchange.
		/// </summary>
		internal IReturnMessage OWI_SetMode(OWI_Config cfg, uint busAddress, ulong modeSequence, uint modeBitCount)
		{
			var res = U2AERR.OK;
			if (modeBitCount > MAX_BUFFER_SIZE)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, $"OWI_SetConfig: \"BITS\" = {modeBitCount} out of range (range: 0 <= BITS <= {MAX_BUFFER_SIZE}).");
			}
			if (cfg != LastOWICfg)
			{
				// if cfg is different from the last, then maybe waste time updating it.
				if (!cfg.MustUpdate(LastOWICfg))
				{
					LastOWICfg = cfg;
				}
				else
				{
					res = SPI_Configure(cfg);
					if (res.Status != USBIO.ReturnStatus.OK)
					{
						return res;
					}
				}
			}
			var valueToSend = new byte[MAX_BUFFER_SIZE];
			// Example: modeSequence 0b110 with 3 bits sends OWI_1, OWI_1, OWI_0; bits above the
			// count are ignored.
			var mask = modeBitCount == 0 ? 0 : (1UL << ((int)modeBitCount - 1));
			var numBytes = 0U;
			for (; mask > 0; mask >>= 1)
			{
				valueToSend[numBytes++] = ((modeSequence & mask) == 0) ? OWI_0 : OWI_1;
			}

			res = SPI_WriteAndRead(busAddress, (byte)numBytes, valueToSend);
			return res;
		}

		/// <summary>
		/// Works in two ways. When MODE and BITS are both given, it sends that bit sequence through
		/// the existing config with the message's ConfigID and returns without changing any config.
		/// Otherwise it edits or creates a config as SPI_SetConfig does, with TRANSACTION_BITS up
		/// to 48 and only chip-select and clock properties. Giving just one of MODE and BITS is
		/// refused.
		/// </summary>
		public IReturnMessage OWI_SetConfig(ConfigureProtocolMessage configMessage)
		{
			bool wasDirty = true;
			var target = OWIFindConfig(configMessage);
			var dct = configMessage.Config;
			var modeExists = dct.TryGetValue("MODE", out var modeSequenceSTR);
			var bitLenExists = dct.TryGetValue("BITS", out var modeBitCountSTR);
			if (modeExists ^ bitLenExists)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_MISSING_KEY, "OWI_SetConfig: Config dictionary with one, but not both, of " +
					"\"MODE\" and \"BITS\" keys present; when setting OWI mode, both \"MODE\" and \"BITS\" keys are required.");
			}
			//now, if either of those keys were present then both were and can be parsed...
			if (modeExists || bitLenExists)
			{
				// A mode needs a stored config to clock with; the error says whether the bus
				// address has any configs at all.
				if (target == null)
				{
					return OWIConfigs.ContainsKey(configMessage.BusAddress)
						? new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, "OWI_SetConfig: Cannot set \"MODE\" - " +
						$"address {configMessage.Bus}:{configMessage.BusAddress} is active, but no config is assigned.")
						: new U2AERR(USBIO.ReturnStatus.ERR_INVALID_ADDRESS, "OWI_SetConfig: Cannot set \"MODE\" - " +
						$"address {configMessage.Bus}:{configMessage.BusAddress} not active.");
				}
				// Decimal is tried first, then hex after stripping leading '0' and 'x' characters.
				if (modeSequenceSTR is null || !ulong.TryParse(modeSequenceSTR, out var modeSequence)
					&& !ulong.TryParse(modeSequenceSTR.TrimStart(_hexTrim), System.Globalization.NumberStyles.HexNumber, null, out modeSequence))
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, $"OWI_SetConfig: \"MODE\" = {modeSequenceSTR} cannot be parsed as ulong.");
				}
				if (modeBitCountSTR is null || !uint.TryParse(modeBitCountSTR, out var modeBitCount)
					&& !uint.TryParse(modeBitCountSTR.TrimStart(_hexTrim), System.Globalization.NumberStyles.HexNumber, null, out modeBitCount))
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, $"OWI_SetConfig: \"BITS\" = {modeBitCountSTR} cannot be parsed as uint.");
				}
				return OWI_SetMode(target, configMessage.BusAddress, modeSequence, modeBitCount);
			}

			// At this point, we're defining a config...
			var newCfg = target?.Copy() ?? new OWI_Config(configMessage);

			// basic properties
			if (dct.TryGetValue("PAGE_INDEX", out var pageIndexSTR))
			{
				if (uint.TryParse(pageIndexSTR, out var b))
				{
					newCfg.PageIndex = b;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "OWI_SetConfig: config dictionary \"PAGE_INDEX\" failed to parse as integer " +
						$"(value = {pageIndexSTR}).");
				}
			}
			// From here on modeExists is false, since neither MODE nor BITS was given. It is
			// reused to mark that a size or offset key is present, and it gates the combined
			// checks below.
			if (dct.TryGetValue("TRANSACTION_BITS", out var transactionBitsSTR))
			{
				if (uint.TryParse(transactionBitsSTR, out var b))
				{
					// Capped at 48 rather than 64 because each bit becomes one byte of the 48-byte
					// buffer.
					if (b > MAX_BUFFER_SIZE)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "OWI_SetConfig: config dictionary \"TRANSACTION_BITS\" key out of range " +
							$"(TRANSACTION_BITS = {b}, range: 0 < TRANSACTION_BITS <= {MAX_BUFFER_SIZE}).");
					}
					newCfg.TransactionBits = b;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "OWI_SetConfig: config dictionary \"TRANSACTION_BITS\" failed to parse as integer " +
						$"(value = {transactionBitsSTR}).");
				}
				modeExists = true;
			}
			if (dct.TryGetValue("ADDRESS_BITS", out var addressBitsSTR))
			{
				if (uint.TryParse(addressBitsSTR, out var b))
				{
					if (b > newCfg.TransactionBits)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "OWI_SetConfig: config dictionary \"ADDRESS_BITS\" key out of range " +
							$"(ADDRESS_BITS = {b}, range: 0 < ADDRESS_BITS <= TransactionBits).");
					}
					newCfg.AddressBits = b;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "OWI_SetConfig: config dictionary \"ADDRESS_BITS\" failed to parse as integer " +
						$"(value = {addressBitsSTR}).");
				}
				modeExists = true;
			}
			if (dct.TryGetValue("DATA_BITS", out var dataBitsSTR))
			{
				if (uint.TryParse(dataBitsSTR, out var b))
				{
					if (b > newCfg.TransactionBits)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "OWI_SetConfig: config dictionary \"DATA_BITS\" key out of range " +
							$"(DATA_BITS = {b}, range: 0 < DATA_BITS <= TransactionBits).");
					}
					newCfg.DataBits = b;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "OWI_SetConfig: config dictionary \"DATA_BITS\" failed to parse as integer " +
						$"(value = {dataBitsSTR}).");
				}
				modeExists = true;
			}
			if (dct.TryGetValue("PAGE_BITS", out var pageBitsSTR))
			{
				if (!uint.TryParse(pageBitsSTR, out newCfg.PageBits))
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "OWI_SetConfig: config dictionary \"PAGE_BITS\" failed to parse as integer " +
						$"(value = {pageBitsSTR}).");
				}
			}

			// Same limit as SPI: AddressBits + PageBits bits, with a total of 32 giving
			// 0xFFFFFFFF.
			var upperLimit = (ulong)(newCfg.AddressBits + newCfg.PageBits == 32 ? 0xFFFFFFFF : (1UL << (int)(newCfg.AddressBits + newCfg.PageBits)) - 1);
			if (dct.TryGetValue("ADDRESSES", out var addressSTR))
			{
				var addressToks = _remWS.Replace(addressSTR, "").Split(',');

				if (addressToks.Length != newCfg.RowCounts.Length && !dct.ContainsKey("ROWCOUNTS"))
				{
					// if this is a new config, it could be provided with the command... check if row counts are provided with the command
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "OWI_SetConfig: config dictionary \"ROWCOUNTS\" key and \"ADDRESSES\" key " +
						$"cannot have different number of columns defined (ADDRESSES length = {addressToks.Length}, ROWCOUNTS length = {newCfg.RowCounts.Length}).");
				}

				var adr = new uint[addressToks.Length];
				for (int i = 0; i < addressToks.Length; i++)
				{
					if (!uint.TryParse(addressToks[i], out adr[i]))
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, $"OWI_SetConfig: config dictionary \"ADDRESSES\" key column {i} failed to parse as integer " +
							$"(value = {addressSTR}, column {i} = {addressToks[i]}).");
					}
					if (adr[i] > upperLimit)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, $"OWI_SetConfig: config dictionary \"ADDRESSES\" key column {i} out of range " +
							$"(value = {addressSTR}, column {i} = {addressToks[i]}, ADDRESS_BITS = {newCfg.AddressBits}, range: 0 <= ADDRESSES[:] < {upperLimit}).");
					}
				}
				newCfg.Addresses = adr;
			}
			if (dct.TryGetValue("ROWCOUNTS", out var rowCountSTR))
			{
				var rowCntToks = _remWS.Replace(rowCountSTR, "").Split(',');

				if (newCfg.Addresses.Length != rowCntToks.Length)
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "OWI_SetConfig: config dictionary \"ROWCOUNTS\" key and \"ADDRESSES\" key may not " +
						$"have different number of columns defined (ADDRESSES length = {newCfg.Addresses.Length}, ROWCOUNTS length = {rowCntToks.Length}).");
				}

				var rows = new uint[rowCntToks.Length];
				for (int i = 0; i < rowCntToks.Length; i++)
				{
					if (!uint.TryParse(rowCntToks[i], out rows[i]))
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, $"OWI_SetConfig: config dictionary \"ROWCOUNTS\" key column {i} failed to parse as integer " +
							$"(value = {rowCountSTR}, column {i} = {rowCntToks[i]}).");
					}
					// Here the start plus the row count must stay within upperLimit. Example: with
					// upperLimit 255, start 240 allows at most 15 rows.
					if ((newCfg.Addresses[i] + rows[i]) > upperLimit)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, $"OWI_SetConfig: config dictionary \"ROWCOUNTS\" key column {i} out of range " +
							$"(ADDRESSES column {i} = {newCfg.Addresses[i]}, ROWCOUNTS column {i} = {rowCntToks[i]}, ADDRESS_BITS = {newCfg.AddressBits}, " +
							$"range: 0 <= ADDRESSES[:] < {upperLimit}).");
					}
				}
				newCfg.RowCounts = rows;

				//this is to determine if two address spans defined in this cfg overlap one another
				for (int i = 0; i < newCfg.Addresses.Length; i++)
				{
					for (int j = 0; j < newCfg.Addresses.Length; j++)
					{
						if (i != j)
						{
							if (newCfg.Addresses[i] > newCfg.Addresses[j] &&
								newCfg.Addresses[i] < (newCfg.Addresses[j] + (newCfg.RowCounts[j] - 1)))
							{
								return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "OWI_SetConfig: config dictionary \"ADDRESSES\" key and \"ROWCOUNTS\" key may not define overlapping spans " +
									$"(ADDRESSES[{i}]={newCfg.Addresses[i]}, ADDRESSES[{j}]={newCfg.Addresses[j]}, ROWCOUNTS[{j}]={newCfg.Addresses[j] + (newCfg.RowCounts[j] - 1)}).");
							}
							if ((newCfg.Addresses[i] + (newCfg.RowCounts[i] - 1)) > newCfg.Addresses[j] &&
								(newCfg.Addresses[i] + (newCfg.RowCounts[i] - 1)) < (newCfg.Addresses[j] + (newCfg.RowCounts[j] - 1)))
							{
								return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "OWI_SetConfig: config dictionary \"ADDRESSES\" key and \"ROWCOUNTS\" key may not define overlapping spans " +
									$"(ROWCOUNT_DISPLAY[{i}]={newCfg.RowCounts[i]}, ADDRESSES[{j}]={newCfg.Addresses[j]}, ROWCOUNTS[{j}]={newCfg.Addresses[j] + (newCfg.RowCounts[j] - 1)}).");
							}
						}
					}
				}

				//this will compare against all other configs (if any) to determine if there's overlap
				if (OWIConfigs.TryGetValue(configMessage.BusAddress, out var addr))
				{
					foreach (var c in addr.Where(c => !ReferenceEquals(c, target)))
					{
						for (int i = 0; i < newCfg.Addresses.Length; i++)
						{
							if (c.ContainsAddress(newCfg.Addresses[i]) ||
								c.ContainsAddress(newCfg.Addresses[i] + (newCfg.RowCounts[i] - 1)))
							{
								return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "OWI_SetConfig: config dictionary \"ADDRESSES\" key and \"ROWCOUNTS\" key must not overlap " +
									$"any existing config spans defined for the target device (ADDRESSES = {newCfg.Addresses}, ROWCOUNTS = {newCfg.RowCounts}, existing config ADDRESSES = {c.Addresses}, ROWCOUNTS = {c.RowCounts}).");
							}
						}
					}
				}
			}

			// offsets
			if (dct.TryGetValue("ADDRESS_OFFSET", out var addressBitOffset))
			{
				if (uint.TryParse(addressBitOffset, out var o))
				{
					if (newCfg.AddressBits + o >= newCfg.TransactionBits)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "OWI_SetConfig: config dictionary \"ADDRESS_OFFSET\" key out of range " +
							$"(ADDRESS_BITS = {newCfg.AddressBits}, ADDRESS_OFFSET = {o}, TRANSACTION_BITS = {newCfg.TransactionBits}, " +
							$"range: 0 <= ADDRESS_OFFSET < ADDRESS_BITS + ADDRESS_OFFSET < TRANSACTION_BITS).");
					}
					newCfg.AddressOffset = o;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "OWI_SetConfig: config dictionary \"ADDRESS_OFFSET\" failed to parse as integer " +
						$"(value = {addressBitOffset}).");
				}
				modeExists = true;
			}
			if (dct.TryGetValue("DATA_OFFSET", out var dataBitOffset))
			{
				if (uint.TryParse(dataBitOffset, out var o))
				{
					if (newCfg.DataBits + o > newCfg.TransactionBits)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "OWI_SetConfig: config dictionary \"DATA_OFFSET\" key out of range " +
							$"(DATA_BITS = {newCfg.DataBits}, DATA_OFFSET = {o}, TRANSACTION_BITS = {newCfg.TransactionBits}, " +
							$"0 < DATA_OFFSET < DATA_BITS + DATA_OFFSET < TRANSACTION_BITS).");
					}
					newCfg.DataOffset = o;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "OWI_SetConfig: config dictionary \"DATA_OFFSET\" failed to parse as integer " +
						$"(value = {dataBitOffset}).");
				}
				modeExists = true;
			}
			if (dct.TryGetValue("PAGE_OFFSET", out var pageBitOffset))
			{
				if (uint.TryParse(pageBitOffset, out var o))
				{
					if (o > upperLimit)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "OWI_SetConfig: config dictionary \"PAGE_OFFSET\" key out of range " +
							$"(PAGE_OFFSET = {o}, 0 < PAGE_OFFSET < maximum address = {upperLimit}).");
					}
					newCfg.PageOffset = o;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "OWI_SetConfig: config dictionary \"PAGE_OFFSET\" failed to parse as integer " +
						$"(value = {pageBitOffset}).");
				}
				modeExists = true;
			}

			if (modeExists) //only runs these checks if some kind of bit offset/quantity was changed
			{
				//check offsets/bit quantities overrunning TransactionBits
				if (newCfg.AddressBits + newCfg.DataBits > newCfg.TransactionBits)
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "OWI_SetConfig: config dictionary \"ADDRESS_BITS\" + \"DATA_BITS\" " +
						$"larger than \"TRANSACTION_BITS\" (ADDRESS_BITS = {newCfg.AddressBits}, DATA_BITS = {newCfg.DataBits}, TRANSACTION_BITS = {newCfg.TransactionBits}).");
				}
				//assuming there's no overlap between address bits and data bits
				if (newCfg.AddressOffset < newCfg.DataOffset && newCfg.AddressOffset + newCfg.AddressBits > newCfg.DataOffset)
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "OWI_SetConfig: config dictionary \"ADDRESS_OFFSET\" + \"ADDRESS_BITS\" " +
						$"overlaps data span (ADDRESS_BITS = {newCfg.AddressBits}, ADDRESS_OFFSET = {newCfg.AddressOffset}, DATA_OFFSET = {newCfg.DataOffset}, " +
						$"ADDRESS_OFFSET + ADDRESS_BITS = {newCfg.AddressOffset + newCfg.AddressBits} > DATA_OFFSET).");
				}
				if (newCfg.DataOffset < newCfg.AddressOffset && newCfg.DataOffset + newCfg.DataBits > newCfg.AddressOffset)
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "OWI_SetConfig: config dictionary \"DATA_OFFSET\" + \"DATA_BITS\" overlaps address span " +
						$"(DATA_BITS = {newCfg.DataBits}, DATA_OFFSET = {newCfg.DataOffset}, ADDRESS_OFFSET = {newCfg.AddressOffset}, DATA_OFFSET + DATA_BITS = {newCfg.DataOffset + newCfg.DataBits} > ADDRESS_OFFSET).");
				}
				if (newCfg.AddressOffset == newCfg.DataOffset) //ADDRESS_OFFSET and DATA_OFFSET can't be the same
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "OWI_SetConfig: config dictionary \"ADDRESS_OFFSET\" and \"DATA_OFFSET\" " +
						$"keys may not be the same value (ADDRESS_OFFSET = DATA_OFFSET = {newCfg.DataOffset}).");
				}

				//check that page_offset high enough for our set of addresses (if any)
				for (int i = 0; i < newCfg.Addresses.Length; i++)
				{
					if (newCfg.PageOffset > newCfg.Addresses[i])
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, $"OWI_SetConfig: config dictionary \"PAGE_OFFSET\" and \"ADDRESSES\" keys result in a negative address (PAGE_OFFSET = {newCfg.PageOffset}, ADDRESSES[{i}] = {newCfg.Addresses[i]}).");
					}
				}
			}

			// masks
			ulong transactionMask;
			if (newCfg.TransactionBits == 64) //(1UL << 64) = 1UL
			{
				transactionMask = 0xFFFFFFFFFFFFFFFF;
			}
			else
			{
				transactionMask = (1UL << (int)newCfg.TransactionBits) - 1;
			}
			if (dct.TryGetValue("WRITE_MASK_AND", out var writeAndMaskSTR))
			{
				if (ulong.TryParse(writeAndMaskSTR, out var m) || ulong.TryParse(writeAndMaskSTR.TrimStart(_hexTrim), System.Globalization.NumberStyles.HexNumber, null, out m))
				{
					newCfg.WriteMaskAND = m & transactionMask;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, $"OWI_SetConfig: config dictionary \"WRITE_MASK_AND\" key failed to parse as long (value = {writeAndMaskSTR}).");
				}
			}
			if (dct.TryGetValue("WRITE_MASK_OR", out var writeOrMaskSTR))
			{
				if (ulong.TryParse(writeOrMaskSTR, out var m) || ulong.TryParse(writeOrMaskSTR.TrimStart(_hexTrim), System.Globalization.NumberStyles.HexNumber, null, out m))
				{
					newCfg.WriteMaskOR = m & transactionMask;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "OWI_SetConfig: config dictionary \"WRITE_MASK_OR\" key failed to parse as long (value = " +
						$"{writeOrMaskSTR}).");
				}
			}
			if (dct.TryGetValue("READ_MASK_AND", out var readAndMaskSTR))
			{
				if (ulong.TryParse(readAndMaskSTR, out var m) || ulong.TryParse(readAndMaskSTR.TrimStart(_hexTrim), System.Globalization.NumberStyles.HexNumber, null, out m))
				{
					newCfg.ReadMaskAND = m & transactionMask;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "OWI_SetConfig: config dictionary \"READ_MASK_AND\" key failed to parse as long (value = " +
						$"{readAndMaskSTR}).");
				}
			}
			if (dct.TryGetValue("READ_MASK_OR", out var readOrMaskSTR))
			{
				if (ulong.TryParse(readOrMaskSTR, out var m) || ulong.TryParse(readOrMaskSTR.TrimStart(_hexTrim), System.Globalization.NumberStyles.HexNumber, null, out m))
				{
					newCfg.ReadMaskOR = m & transactionMask;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "OWI_SetConfig: config dictionary \"READ_MASK_OR\" key failed to parse as long (value = " +
						$"{readOrMaskSTR}).");
				}
			}

			// Properties
			if (dct.TryGetValue("CHIP_SELECT_TYPE", out var chipSelectType))
			{
				if (Enum.TryParse<SPI_CSType>(chipSelectType, out var s))
				{
					newCfg.CSTYPE = s;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "OWI_SetConfig: config dictionary \"CHIP_SELECT_TYPE\" key failed to parse as int " +
						$"(value = {chipSelectType}).");
				}
			}
			if (dct.TryGetValue("CHIP_SELECT_POLARITY", out var chipSelectPolarity))
			{
				if (Enum.TryParse<SPI_CSPolarity>(chipSelectPolarity, out var s))
				{
					newCfg.CSPOL = s;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "OWI_SetConfig: config dictionary \"CHIP_SELECT_POLARITY\" key failed to parse as int " +
						$"(value = {chipSelectPolarity}).");
				}
			}
			if (dct.TryGetValue("CLOCK_RATE_HZ", out var clockRateHzSTR))
			{
				if (int.TryParse(clockRateHzSTR, out var r))
				{
					if (r < 367 || r > 12000000)
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "OWI_SetConfig: config dictionary \"CLOCK_RATE_HZ\" key value out of range " +
							$"(value = {r}, range: 366 < CLOCK_RATE_HZ <= 12,000,000).");
					newCfg.ClockRateHz = r;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "OWI_SetConfig: config dictionary \"CLOCK_RATE_HZ\" key failed to parse as int " +
						$"(value = {clockRateHzSTR}).");
				}
			}

			// write back the config (basically join)
			if (target == null) //if this is NOT a change to an existing config, add new config; else, replace
			{
				if (OWIConfigs.TryGetValue(configMessage.BusAddress, out var ss))
				{
					ss.Add(newCfg);
				}
				else
				{
					OWIConfigs.Add(configMessage.BusAddress, new List<OWI_Config>(1) { newCfg });
				}
			}
			else
			{
				var ss = OWIConfigs[configMessage.BusAddress];
				var ind = ss.IndexOf(target);
				ss.RemoveAt(ind);
				ss.Insert(ind, newCfg);
			}

			_OWI_Configured |= wasDirty;
			return U2AERR.OK;
		}

		/// <summary>
		/// Same checks as SPI_GetConfig, over the OWI store and flag.
		/// </summary>
		public IReturnMessage OWI_GetConfig(ConfigureProtocolMessage configMessage)
		{
			if (!_OWI_Configured)
			{
				// bus hasn't been configured.
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, "OWI_GetConfig: bus is not configured.");
			}
			var cfg = OWIFindConfig(configMessage);
			if (!OWIConfigs.ContainsKey(configMessage.BusAddress))
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED,
					$"OWI_GetConfig: no configuration exists for bus address {configMessage.BusAddress}.");
			}
			if (cfg == null)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED,
					$"OWI_GetConfig: no configuration exists for bus address {configMessage.BusAddress} at ConfigID = {configMessage.ConfigID}.");
			}
			cfg.ToDict(configMessage.Config);
			return U2AERR.OK;
		}

		/// <summary>
		/// Same re-keying rules as SPI_MoveConfig, over the OWI store.
		/// </summary>
		public IReturnMessage OWI_MoveConfig(MoveProtocolMessage moveMessage)
		{
			if (!_OWI_Configured)
			{
				// bus hasn't been configured.
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, "OWI_MoveConfig: bus is not configured.");
			}
			if (!OWIConfigs.TryGetValue(moveMessage.BusAddress, out var config))
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, $"OWI_MoveConfig: no configuration exists for bus address {moveMessage.BusAddress}.");
			}
			if (OWIConfigs.ContainsKey(moveMessage.NewBusAddress))
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_ALREADY_CONFIGURED, $"OWI_MoveConfig: another configuration exists for bus address {moveMessage.NewBusAddress}.");
			}
			OWIConfigs[moveMessage.NewBusAddress] = config;
			OWIConfigs.Remove(moveMessage.BusAddress);
			return U2AERR.OK;
		}

		/// <summary>
		/// Same removal rules as SPI_DeleteConfig, clearing the OWI flag once the store is empty.
		/// </summary>
		public IReturnMessage OWI_DeleteConfig(ConfigureProtocolMessage configMessage)
		{
			if (!_OWI_Configured)
			{
				// bus hasn't been configured.
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, "OWI_GetConfig: bus is not configured.");
			}
			if (!OWIConfigs.TryGetValue(configMessage.BusAddress, out var config))
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, $"OWI_GetConfig: no configuration exists for bus address {configMessage.BusAddress}.");
			}
			var i = 0;
			for (; i < config.Count; i++)
			{
				if (config[i].ConfigID == configMessage.ConfigID) break;
			}
			if (i == config.Count)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED,
					$"OWI_GetConfig: no configuration exists for bus address {configMessage.BusAddress} at ConfigID = {configMessage.ConfigID}.");
			}

			config.RemoveAt(i);
			if (config.Count == 0)
			{
				OWIConfigs.Remove(configMessage.BusAddress);
			}
			if (OWIConfigs.Count == 0)
			{
				_OWI_Configured = false;
			}
			return U2AERR.OK;
		}

		/// <summary>
		/// Clears the OWI store and forgets the cached config.
		/// </summary>
		public IReturnMessage OWI_Reset()
		{
			OWIConfigs.Clear();
			LastOWICfg = null;
			_OWI_Configured = false;
			return U2AERR.OK;
		}
		#endregion

		#region ICommunicationInterface.SMBus

		/// <summary>
		/// Same first-match span lookup as the other protocols, over the SMBus store.
		/// </summary>
		private SMBus_Config SMBusFindConfig(RegisterIOMessage m, int i)
		{
			// narrow of the config that will be used.
			if (!SMBusConfigs.TryGetValue(m.BusAddress, out var configs) || configs.Count == 0)
			{
				return null;
			}

			foreach (var c in configs)
			{
				if (c.ContainsAddress(m.Address[i]))
				{
					return c;
				}
			}
			return null;
		}

		private SMBus_Config SMBusFindConfig(ConfigureProtocolMessage m)
		{
			if (!SMBusConfigs.TryGetValue(m.BusAddress, out var configs) || configs.Count == 0)
			{
				return null;
			}
			foreach (var c in configs)
			{
				if (c.ConfigID == m.ConfigID)
				{
					return c;
				}
			}
			return null;
		}

		public int SMBus_BusCount { get; }

		/// <summary>
		/// Groups consecutive register addresses under one config into SMBus block writes and sends
		/// a lone address as a single-byte write. A group closes on a config change, on a gap in
		/// the addresses, or at 48 addresses. Only the low byte of each Data value is sent.
		/// Processed counts addresses from groups that succeeded.
		/// </summary>
		public IReturnMessage SMBus_Write(RegisterIOMessage writes)
		{
			var nAddresses = writes.Address.Length;
			if (nAddresses == 0)
			{
				return U2AERR.OK;
			}
			var cfg = (SMBus_Config)null;
			var cfgs = new List<SMBus_Config>();
			var combos = new List<uint>();
			uint group_size = 0;
			ulong last_address = writes.Address[0] - 1; // guarantees a memory break on first iteration
			for (int i = 0; i < nAddresses; i++)
			{
				// get config
				if (cfg == null || !cfg.ContainsAddress(writes.Address[i])) //if null, pull the first in the list
				{
					cfg = SMBusFindConfig(writes, i);
					if (cfg == null)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_CONFIG_LOOKUP,
							$"Write (SMBus): no config for bus address \"{writes.BusAddress}\" contains address {writes.Address[i]}.");
					}
					if (group_size > 0)
					{
						combos.Add(group_size);
						group_size = 0;
					}
				}
				if (group_size == 0)
				{
					cfgs.Add(cfg);
				}
				if (group_size > 0)
				{
					// Any gap starts a new group, because a block write is addressed only by its
					// first register.
					if (writes.Address[i] - 1 != last_address)
					{
						combos.Add(group_size);
						group_size = 0;
						cfgs.Add(cfg);
					}
				}
				// set up mem_groups
				group_size++; // all multi-byte breaks are at least one full address
				// Example: 50 consecutive addresses split into groups of 48 and 2.
				if (group_size + 1 > MAX_BUFFER_SIZE) //1 location for data and the command byte
				{
					//Need a full new transaction
					combos.Add(group_size);
					group_size = 0;
				}
				last_address = writes.Address[i];
			}

			// catch any leftover bytes and add to a group.
			if (group_size > 0)
			{
				combos.Add(group_size);
			}

			var totalProcessed = 0U;
			var res = U2AERR.OK;
			// finally, send the messages.
			var i0 = 0;
			for (int i1 = 0; i1 < combos.Count; i1++)
			{
				cfg = cfgs[i1];
				if (cfg != LastSMBusCfg)
				{
					// if cfg is different from the last, then maybe waste time updating it.
					if (!cfg.MustUpdate(LastSMBusCfg))
					{
						LastSMBusCfg = cfg;
					}
					else
					{
						res = SMBus_Configure(cfg);
						if (res.Status != USBIO.ReturnStatus.OK)
						{
							break;
						}
					}
				}
				if (combos[i1] == 1)
				{
					// A single address goes out as a byte write; SMBus_WriteByte sets bit 7 of the
					// command code.
					res = SMBus_WriteByte((ushort)writes.BusAddress, writes.Address[i0], writes.Data[i0++], cfg.Flags);
				}
				else
				{
					//add address with copy
					var i2 = 0U;
					var currentAddress = writes.Address[i0];
					var valueToSend = new byte[combos[i1]];
					while (i2 < combos[i1])
					{
						// Each Data value is cut to its low byte.
						valueToSend[i2++] = (byte)writes.Data[i0++];
					}
					// The group's first address is the command code, and the block length is taken
					// from the buffer.
					res = SMBus_WriteBlock((ushort)writes.BusAddress, currentAddress, valueToSend, cfg.Flags);
				}
				if (res.Status != USBIO.ReturnStatus.OK)
				{
					break;
				}
				totalProcessed += combos[i1];
			}
			writes.Processed = totalProcessed;
			return res;
		}

		/// <summary>
		/// Uses the same grouping as SMBus_Write. A single address is read with a byte read
		/// straight into Data. A group is read with one block read into a buffer one byte longer
		/// than the group; byte 0 is skipped, and bytes 1 onward fill Data in address order.
		/// </summary>
		public IReturnMessage SMBus_Read(RegisterIOMessage reads)
		{
			int nAddresses = reads.Address.Length;
			if (nAddresses == 0)
			{
				return U2AERR.OK;
			}
			var cfg = (SMBus_Config)null;
			var cfgs = new List<SMBus_Config>();
			var combos = new List<uint>();
			uint group_size = 0;
			ulong lastAddress = reads.Address[0] - 1; // guarantees a memory break on first iteration
			for (int i = 0; i < nAddresses; i++)
			{
				// get config
				if (cfg == null || !cfg.ContainsAddress(reads.Address[i]))
				{
					cfg = SMBusFindConfig(reads, i);
					if (cfg == null)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_CONFIG_LOOKUP,
							$"Read (SMBus): no config for bus address \"{reads.BusAddress}\" contains address {reads.Address[i]}.");
					}
					if (group_size > 0)
					{
						combos.Add(group_size);
						group_size = 0;
					}
				}
				if (group_size == 0)
				{
					cfgs.Add(cfg);
				}
				if (group_size > 0)
				{
					//check for multibyte mode break
					if (reads.Address[i] - 1 != lastAddress)
					{
						combos.Add(group_size);
						group_size = 0;
						cfgs.Add(cfg);
					}
				}
				// set up mem_groups
				group_size++;
				if (group_size + 1 > MAX_BUFFER_SIZE)
				{
					//Need a full new transaction
					combos.Add(group_size);
					group_size = 0;
				}
				lastAddress = reads.Address[i];
			}

			// catch any leftover bytes and add to a group.
			if (group_size > 0)
			{
				combos.Add(group_size);
			}

			var res = U2AERR.OK;
			var totalCompleted = 0U;
			// finally, send the messages.
			var i0 = 0;
			for (int groupIdx = 0; groupIdx < combos.Count; groupIdx++)
			{
				cfg = cfgs[groupIdx];
				if (cfg != LastSMBusCfg)
				{
					// if cfg is different from the last, then maybe waste time updating it.
					if (!cfg.MustUpdate(LastSMBusCfg))
					{
						LastSMBusCfg = cfg;
					}
					else
					{
						res = SMBus_Configure(cfg);
						if (res.Status != USBIO.ReturnStatus.OK)
						{
							break;
						}
					}
				}
				if (combos[groupIdx] == 1)
				{
					res = SMBus_ReadByte((ushort)reads.BusAddress, (ushort)reads.Address[i0], ref reads.Data[i0++], cfg.Flags);
					if (res.Status != USBIO.ReturnStatus.OK)
					{
						break;
					}
					totalCompleted++;
				}
				else
				{
					var valIdx = 0;
					// Example: a group of 4 uses a 5-byte buffer and takes bytes 1 to 4.
					var valueReceived = new byte[combos[groupIdx] + 1];
					res = SMBus_ReadBlock((ushort)reads.BusAddress, (ushort)reads.Address[i0], valueReceived, cfg.Flags);
					if (res.Status != USBIO.ReturnStatus.OK)
					{
						break;
					}
					totalCompleted += combos[groupIdx];
					while (valIdx < (int)combos[groupIdx])
					{
						// The pre-increment skips index 0 of the buffer.
						reads.Data[i0++] = valueReceived[++valIdx];
					}
				}
			}

			reads.Processed = totalCompleted;
			return res;
		}

		/// <summary>
		/// Requires an SMBus config to exist, then forces the I2C side to 400 kHz, 7-bit addresses
		/// and pull-ups on, and probes each address in range with a one-byte raw read, as I2C_Scan
		/// does.
		/// </summary>
		public IReturnMessage SMBus_Scan(ScanProtocolMessage scanMessage)
		{
			if (!_SMBus_Configured)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, "SMBus_Scan: bus is not configured.");
			}
			/*
			 * Devices cannot have an address of 0x78 - 0x7F, so I2C_RawRead returns an error.  
			 * To support scan, any error code < 0 is considered "no device".
			 */

			var foundAddresses = new List<uint>();
			var data = new byte[1];
			var res = U2AI2C_Control(_handle, I2C_Speed.I2C_400kHz, I2C_AddressLength.I2C_7Bits, I2C_PullUps.I2C_PullUps_ON);
			if (res < 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			// The control call above changed the bus settings, so the cached SMBus config is
			// dropped and the next transfer checks its config again.
			LastSMBusCfg = null;
			for (uint i = scanMessage.LowerLimit; i <= scanMessage.UpperLimit; i++)
			{
				if (U2AI2C_RawRead(_handle, (ushort)i, 1, data) >= 0)
				{
					foundAddresses.Add(i);
					if (scanMessage.TakeFirst)
					{
						break;
					}
				}
			}
			scanMessage.FoundAddresses = foundAddresses.ToArray();
			return U2AERR.OK;
		}

		/// <summary>
		/// A reduced form of I2C_SetConfig: it reads only ADDRESSES with ROWCOUNTS, BUS_ADDRESS and
		/// FLAGS, and limits spans to 0..0x7F. Validation works on a copy, so a failure leaves the
		/// store unchanged.
		/// </summary>
		public IReturnMessage SMBus_SetConfig(ConfigureProtocolMessage configMessage)
		{
			bool wasDirty = true;
			var target = SMBusFindConfig(configMessage);
			var newCfg = target?.Copy() ?? new SMBus_Config(configMessage);
			var dct = configMessage.Config;

			// basic properties
			if (dct.TryGetValue("ADDRESSES", out var addressSTR))
			{
				if (!dct.ContainsKey("ROWCOUNTS"))
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_MISSING_KEY, "SMBus_SetConfig: config dictionary \"ROWCOUNTS\" key missing; must be defined if \"ADDRESSES\" is defined.");
				}
				var addressToks = _remWS.Replace(addressSTR, "").Split(',');

				var adr = new uint[addressToks.Length];
				for (int i = 0; i < addressToks.Length; i++)
				{
					if (!uint.TryParse(addressToks[i], out adr[i]))
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, $"SMBus_SetConfig: config dictionary \"ADDRESSES\" key column {i} failed to parse as integer " +
							$"(value = {addressSTR}, column {i} = {addressToks[i]}).");
					}
					// for now, SMBus is at the mercy of the I2C capabilities.  USB2ANY doesn't distinguish.
					if (adr[i] > 0x7F)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, $"SMBus_SetConfig: config dictionary \"ADDRESSES\" key column {i} out of range " +
							$"(value = {addressSTR}, column {i} = {addressToks[i]}, range: 0 <= ADDRESSES[:] < 128).");
					}
				}
				newCfg.Addresses = adr;
			}
			if (dct.TryGetValue("ROWCOUNTS", out var rowCountSTR))
			{
				// we know that if ADDRESSES exists in this function and ROWCOUNTS doesn't, there was an error (return earlier).
				var rowCntToks = _remWS.Replace(rowCountSTR, "").Split(',');
				var rows = new uint[rowCntToks.Length];
				if (newCfg.Addresses.Length != rowCntToks.Length)
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SMBus_SetConfig: config dictionary \"ROWCOUNTS\" key and \"ADDRESSES\" key may not have " +
						$"different number of columns defined (ADDRESSES length = {newCfg.Addresses.Length}, ROWCOUNTS length = {rows.Length}).");
				}
				// Example: start 0x70 with 16 rows ends at 0x7F and passes; 17 rows would end at
				// 0x80 and fail.
				for (int i = 0; i < rowCntToks.Length; i++)
				{
					if (!uint.TryParse(rowCntToks[i], out rows[i]))
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, $"SMBus_SetConfig: config dictionary \"ROWCOUNTS\" key column {i} failed to parse as integer " +
							$"(value = {rowCountSTR}, column {i} = {rowCntToks[i]}).");
					}
					// range checking for column map
					if (newCfg.Addresses[i] + rows[i] - 1 > 0x7F)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, $"SMBus_SetConfig: config dictionary \"ROWCOUNTS\" key column {i} out of range " +
							$"(ADDRESSES column {i} = {newCfg.Addresses[i]}, ROWCOUNTS column {i} = {rowCntToks[i]}, range: 0 <= ADDRESSES[:] < 128).");
					}
				}
				newCfg.RowCounts = rows;

				//this is to determine if two address spans defined in this cfg overlap one another
				for (int j = 0; j < newCfg.Addresses.Length; j++)
				{
					uint A = newCfg.Addresses[j];
					uint A1 = A + (newCfg.RowCounts[j] - 1);
					for (int k = 0; k < newCfg.Addresses.Length; k++)
					{
						if (j != k)
						{
							uint B = newCfg.Addresses[k];
							uint B1 = B + (newCfg.RowCounts[k] - 1);
							if (A > B && A < B1)
							{
								return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SMBus_SetConfig: config dictionary \"ADDRESSES\" key and \"ROWCOUNTS\" key may not define " +
									$"overlapping spans (ADDRESSES[{j}]={newCfg.Addresses[j]}, ADDRESSES[{k}]={newCfg.Addresses[k]}, ROWCOUNTS[{k}]={newCfg.RowCounts[k]} (resulting in end address {B1}).");
							}
							if (A1 > B && A1 < B1)
							{
								return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SMBus_SetConfig: config dictionary \"ADDRESSES\" key and \"ROWCOUNTS\" key may not define " +
								  $"overlapping spans (ADDRESSES[{j}]={newCfg.Addresses[j]}, ROWCOUNT_DISPLAY[{j}]={newCfg.RowCounts[j]} (resulting in end address {A1}), ADDRESSES[{k}]={newCfg.Addresses[k]}, ROWCOUNTS[{k}]={newCfg.RowCounts[k]} (resulting in end address {B1}).");
							}
						}
					}
				}
				if (SMBusConfigs.TryGetValue(configMessage.BusAddress, out var configs))
				{
					foreach (var cfg in configs.Where(c => !ReferenceEquals(c, target)))
					{
						for (int j = 0; j < newCfg.Addresses.Length; j++)
						{
							if (cfg.ContainsAddress(newCfg.Addresses[j]) ||
								cfg.ContainsAddress(newCfg.Addresses[j] + (newCfg.RowCounts[j] - 1)))
							{
								return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, "SMBus_SetConfig: config dictionary \"ADDRESSES\" key and \"ROWCOUNTS\" " +
									$"key must not overlap any existing config spans defined for the target device (ADDRESSES = {newCfg.Addresses}, ROWCOUNTS = {newCfg.RowCounts}, " +
									$"existing config ADDRESSES = {cfg.Addresses}, ROWCOUNTS = {cfg.RowCounts}).");
							}
						}
					}
				}
			}

			if (dct.TryGetValue("BUS_ADDRESS", out var busAddressSTR))
			{
				if (ushort.TryParse(busAddressSTR, out var a) || ushort.TryParse(busAddressSTR.TrimStart(_hexTrim), System.Globalization.NumberStyles.HexNumber, null, out a))
				{
					newCfg.BusAddress = a;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SMBus_SetConfig: config dictionary \"BUS_ADDRESS\" key failed to parse as ushort " +
						$"(value = {busAddressSTR}).");
				}
			}
			if (dct.TryGetValue("FLAGS", out var flagsSTR))
			{
				// FLAGS takes an SMBus_Flags name or value. SMBus_Configure passes it to the
				// native control call, and every byte and block call carries it too.
				if (Enum.TryParse<SMBus_Flags>(flagsSTR, out var s))
				{
					newCfg.Flags = s;
				}
				else
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_PARSE_VALUE, "SMBus_SetConfig: config dictionary \"FLAGS\" key failed to parse as SMBus_Flags " +
						$"(value = {flagsSTR}).");
				}

			}

			// write back the config (basically join)
			if (target == null) //Config is new
			{
				if (SMBusConfigs.TryGetValue(configMessage.BusAddress, out var configs))
				{
					configs.Add(newCfg);
				}
				else
				{
					SMBusConfigs.Add(configMessage.BusAddress, new List<SMBus_Config>(1) { newCfg });
				}
			}
			else //Config has been modified
			{
				var configs = SMBusConfigs[configMessage.BusAddress];
				var ind = configs.IndexOf(target);
				configs.RemoveAt(ind);
				configs.Insert(ind, newCfg);
			}

			_SMBus_Configured |= wasDirty;
			return U2AERR.OK;
		}

		/// <summary>
		/// Like I2C_GetConfig, this tests whether any SMBus config exists rather than checking the
		/// flag.
		/// </summary>
		public IReturnMessage SMBus_GetConfig(ConfigureProtocolMessage configMessage)
		{
			if (SMBusConfigs.Count == 0)
			{
				// bus hasn't been configured.
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, "SMBus_GetConfig: is not configured.");
			}
			var cfg = SMBusFindConfig(configMessage);
			if (!SMBusConfigs.ContainsKey(configMessage.BusAddress))
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED,
					$"SMBus_GetConfig: no configuration exists for bus address {configMessage.BusAddress}.");
			}
			if (cfg == null)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED,
					$"SMBus_GetConfig: no configuration exists for bus address {configMessage.BusAddress} at ConfigID = {configMessage.ConfigID}.");
			}
			cfg.ToDict(configMessage.Config);
			return U2AERR.OK;
		}

		/// <summary>
		/// Same re-keying rules as SPI_MoveConfig, over the SMBus store.
		/// </summary>
		public IReturnMessage SMBus_MoveConfig(MoveProtocolMessage moveMessage)
		{
			if (!_SMBus_Configured)
			{
				// bus hasn't been configured.
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, "SMBus_MoveConfig: bus is not configured.");
			}
			if (!SMBusConfigs.TryGetValue(moveMessage.BusAddress, out var config))
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, $"SMBus_MoveConfig: no configuration exists for bus address {moveMessage.BusAddress}.");
			}
			if (SMBusConfigs.ContainsKey(moveMessage.NewBusAddress))
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_ALREADY_CONFIGURED, $"SMBus_MoveConfig: another configuration exists for bus address {moveMessage.NewBusAddress}.");
			}
			SMBusConfigs[moveMessage.NewBusAddress] = config;
			SMBusConfigs.Remove(moveMessage.BusAddress);
			return U2AERR.OK;
		}

		/// <summary>
		/// Same removal rules as SPI_DeleteConfig, clearing the SMBus flag once the store is empty.
		/// </summary>
		public IReturnMessage SMBus_DeleteConfig(ConfigureProtocolMessage configMessage)
		{
			if (!_SMBus_Configured)
			{
				// bus hasn't been configured.
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, "SMBus_GetConfig: bus is not configured.");
			}
			if (!SMBusConfigs.TryGetValue(configMessage.BusAddress, out var config))
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED, $"SMBus_GetConfig: no configuration exists for bus address {configMessage.BusAddress}.");
			}
			var i = 0;
			for (; i < config.Count; i++)
			{
				if (config[i].ConfigID == configMessage.ConfigID) break;
			}
			if (i == config.Count)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_CONFIGURED,
					$"SMBus_GetConfig: no configuration exists for bus address {configMessage.BusAddress} at ConfigID = {configMessage.ConfigID}.");
			}

			config.RemoveAt(i);
			if (config.Count == 0)
			{
				SMBusConfigs.Remove(configMessage.BusAddress);
			}
			if (SMBusConfigs.Count == 0)
			{
				_SMBus_Configured = false;
			}
			return U2AERR.OK;
		}

		/// <summary>
		/// Clears the SMBus store and forgets the cached config.
		/// </summary>
		public IReturnMessage SMBus_Reset()
		{
			SMBusConfigs.Clear();
			LastSMBusCfg = null;
			_SMBus_Configured = false;
			return U2AERR.OK;
		}
		#endregion

		#region ICommunicationInterface.GPIO
		public int GPIO_Count { get; }

		/// <summary>
		/// Checks the whole request before touching hardware: the three arrays must have equal
		/// length, there must be no more entries than pins, and no pin may repeat or be out of
		/// range. Pins used by a configured SPI bus (2, 4, 5, 6) or I2C bus (0, 1) are refused
		/// unless OverridePinConflicts is set, and so is any open-drain mode. It then makes one
		/// control call with all 13 pin functions and one state call with all 13 output states.
		/// </summary>
		public IReturnMessage GPIO_Set(WriteGPIOMessage m)
		{
			var cnt = m.GPIOAddresses.Length;
			if (cnt != m.GPIOModes.Length || cnt != m.GPIOStates.Length)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_BUFFER_SIZE,
					$"GPIO_Set: buffer length mismatch (Addresses = {cnt}, Modes = {m.GPIOModes.Length}, States = {m.GPIOStates.Length}).");
			}
			if (cnt > GPIO_Count)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_BUFFER_SIZE,
					$"GPIO_Set: buffer length greater than number of pins (length = {cnt}, range: 0 <= length <= 12).");
			}
			// Add returns false on a repeat, which finds duplicates in a single pass.
			var addrSet = new HashSet<uint>(cnt);
			foreach (var address in m.GPIOAddresses)
			{
				if (!addrSet.Add(address))
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_ALREADY_CONFIGURED, $"GPIO_Set: repeated address GPIO{address} - repeated addresses not allowed.");
				}
				if (address < 0 || address > GPIO_Count - 1)
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, $"GPIO_Set: address GPIO{address} out of range (0 <= ADDRESS <= {GPIO_Count - 1}).");
				}
				if (!m.OverridePinConflicts && _SPI_Configured)
				{
					if (address is 2 or 4 or 5 or 6)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_PIN_CONFLICT,
							$"GPIO_Set: Pin conflict with SPI on GPIO{address}.");
					}
				}

				if (!m.OverridePinConflicts && _I2C_Configured)
				{
					if (address is 0 or 1)
					{
						return new U2AERR(USBIO.ReturnStatus.ERR_PIN_CONFLICT,
							$"GPIO_Set: Pin conflict with I2C on GPIO{address}.");
					}
				}
			}
			// Open-drain is checked across all modes after the per-pin checks.
			if (m.GPIOModes.Any(k => k == GPIOMode.OutputOpenDrain))
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_NOT_SUPPORTED, $"GPIO_Set: USB2ANY does not support open drain output style on configurable GPIO.");
			}

			// now we know everything is OK, build the set of commands.
			var funcs = new GPIO_PinFunction[GPIO_Count];
			var outStates = new GPIO_OutPinState[GPIO_Count];
			// Pins absent from the request get the no-change values, so they keep their current
			// function and level.
			for (var i = 0; i < GPIO_Count; i++)
			{
				funcs[i] = GPIO_PinFunction.GPIO_No_Change;
				outStates[i] = GPIO_OutPinState.GPIO_Out_No_Change;
			}
			for (var i = 0; i < cnt; i++)
			{
				// A mode with no mapping falls back to no change instead of failing.
				funcs[(int)m.GPIOAddresses[i]] = m.GPIOModes[i] switch
				{
					GPIOMode.InputNoBias => GPIO_PinFunction.GPIO_Input_No_Resistor,
					GPIOMode.InputPulldown => GPIO_PinFunction.GPIO_Input_Pull_Down,
					GPIOMode.InputPullup => GPIO_PinFunction.GPIO_Input_Pull_Up,
					GPIOMode.OutputPushPull => GPIO_PinFunction.GPIO_Output,
					_ => GPIO_PinFunction.GPIO_No_Change,
				};
				outStates[(int)m.GPIOAddresses[i]] = m.GPIOStates[i] switch
				{
					GPIOState.Low => GPIO_OutPinState.GPIO_Out_Low,
					GPIOState.High => GPIO_OutPinState.GPIO_Out_High,
					_ => GPIO_OutPinState.GPIO_Out_No_Change,
				};
			}
			// Functions are written before states; if this call fails, the states are not written.
			var res = U2AGPIO_WriteControl(_handle,
					funcs[0], funcs[1], funcs[2], funcs[3],
					funcs[4], funcs[5], funcs[6], funcs[7],
					funcs[8], funcs[9], funcs[10], funcs[11],
					funcs[12]);
			if (res < 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}

			res = U2AGPIO_WriteState(_handle,
				outStates[0], outStates[1], outStates[2], outStates[3],
				outStates[4], outStates[5], outStates[6], outStates[7],
				outStates[8], outStates[9], outStates[10], outStates[11],
				outStates[12]);
			if (res < 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			return U2AERR.OK;
		}

		/// <summary>
		/// Reads all 13 pin states in one native call and returns the requested pins' levels in
		/// request order. addrSet maps each pin to its position in the request and also finds
		/// repeats. Example: addresses [5, 2] put pin 5's level in GPIOStates[0] and pin 2's in
		/// GPIOStates[1]. A byte of 1 reads as High and any other value as Low.
		/// </summary>
		public IReturnMessage GPIO_Get(ReadGPIOMessage m)
		{
			var cnt = m.GPIOAddresses.Length;
			if (cnt > GPIO_Count)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_BUFFER_SIZE,
					$"GPIO_Get: buffer length greater than number of pins (length = {cnt}, range: 0 <= length <= {GPIO_Count - 1}).");
			}
			var addrSet = new Dictionary<uint, int>(cnt);
			for (int i = 0; i < cnt; i++)
			{
				if (addrSet.ContainsKey(m.GPIOAddresses[i]))
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_ALREADY_CONFIGURED, $"GPIO_Get: repeated address GPIO{m.GPIOAddresses[i]} - repeated addresses not allowed.");
				}
				if (m.GPIOAddresses[i] < 0 || m.GPIOAddresses[i] > GPIO_Count - 1)
				{
					return new U2AERR(USBIO.ReturnStatus.ERR_VALUE_RANGE, $"GPIO_Get: address GPIO{m.GPIOAddresses[i]} out of range (0 <= ADDRESS <= {GPIO_Count - 1}).");
				}
				addrSet[m.GPIOAddresses[i]] = i;
			}
			// now we know everything is OK, build the response set.
			var inStates = new byte[GPIO_Count];
			var res = U2AGPIO_ReadState(_handle, (byte)GPIO_Count, inStates);
			if (res < 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			var hiLoStates = new GPIOState[cnt];
			foreach (var (address, idx) in addrSet)
			{
				hiLoStates[idx] = (inStates[address] == 1) ? GPIOState.High : GPIOState.Low;
			}
			m.GPIOStates = hiLoStates;
			return U2AERR.OK;
		}

		/// <summary>
		/// Sets all 13 pins to input with pull-down and writes no output states. Unlike the other
		/// GPIO calls, it treats any nonzero result as a failure.
		/// </summary>
		public IReturnMessage GPIO_Reset()
		{
			var res = U2AGPIO_WriteControl(_handle,
					GPIO_PinFunction.GPIO_Input_Pull_Down, GPIO_PinFunction.GPIO_Input_Pull_Down, GPIO_PinFunction.GPIO_Input_Pull_Down, GPIO_PinFunction.GPIO_Input_Pull_Down,
					GPIO_PinFunction.GPIO_Input_Pull_Down, GPIO_PinFunction.GPIO_Input_Pull_Down, GPIO_PinFunction.GPIO_Input_Pull_Down, GPIO_PinFunction.GPIO_Input_Pull_Down,
					GPIO_PinFunction.GPIO_Input_Pull_Down, GPIO_PinFunction.GPIO_Input_Pull_Down, GPIO_PinFunction.GPIO_Input_Pull_Down, GPIO_PinFunction.GPIO_Input_Pull_Down,
					GPIO_PinFunction.GPIO_Input_Pull_Down);
			if (res != 0)
			{
				return new U2AERR(USBIO.ReturnStatus.ERR_INTERFACE_SPECIFIC, ((ErrorCode)res).ToString());
			}
			return U2AERR.OK;
		}
		#endregion


		#region INSTANCE CONFIG VARS

		#region SPI
		/// <summary>
		/// Maps each bus address to its list of SPI configs; list order decides which config the
		/// address lookup finds first.
		/// </summary>
		private readonly Dictionary<uint, List<SPI_Config>> SPIConfigs;
		/// <summary>
		/// The config last applied to the hardware, or judged compatible with it. Transfers compare
		/// against it to avoid needless reconfiguration, and Reset sets it to null.
		/// </summary>
		private SPI_Config LastSPICfg;
		#endregion

		#region I2C

		private readonly Dictionary<uint, List<I2C_Config>> I2CConfigs;
		/// <summary>
		/// The I2C counterpart of LastSPICfg, set by I2C_Configure or when a config is judged
		/// compatible.
		/// </summary>
		private I2C_Config LastI2CCfg;

		#endregion

		#region OWI

		/// <summary>
		/// Each bit of an OWI word is sent as one SPI byte. OWI_1 sets bits 7 to 1 and OWI_0 sets
		/// only bit 7. With the MSB-first 8-bit mode used for OWI, a 1 goes out as seven high bits
		/// then one low bit, and a 0 as one high bit then seven low bits.
		/// </summary>
		private const byte OWI_1 = (1 << 7) | (1 << 6) | (1 << 5) | (1 << 4) | (1 << 3) | (1 << 2) | (1 << 1) | (0 << 0);
		private const byte OWI_0 = (1 << 7) | (0 << 6) | (0 << 5) | (0 << 4) | (0 << 3) | (0 << 2) | (0 << 1) | (0 << 0);
		private readonly Dictionary<uint, List<OWI_Config>> OWIConfigs;
		/// <summary>
		/// The OWI counterpart of LastSPICfg, compared by the OWI transfers and by OWI_SetMode.
		/// </summary>
		private OWI_Config LastOWICfg;

		#endregion

		#region SMBus

		private readonly Dictionary<uint, List<SMBus_Config>> SMBusConfigs;
		/// <summary>
		/// The SMBus counterpart of LastSPICfg; SMBus_Scan also clears it after changing the bus
		/// settings.
		/// </summary>
		private SMBus_Config LastSMBusCfg;

		#endregion
		#endregion

		#region Regexes
		/// <summary>
		/// Source-generated regex that matches any whitespace character; _remWS strips it from
		/// ADDRESSES and ROWCOUNTS lists before splitting.
		/// </summary>
		[GeneratedRegex("\\s")]
		private static partial Regex WhiteSpaceRemovalRegex();
		static readonly Regex _remWS = WhiteSpaceRemovalRegex();
		/// <summary>
		/// Characters trimmed from the start of a value before hex parsing. TrimStart removes any
		/// leading run of '0' and 'x', not only a "0x" prefix.
		/// </summary>
		static readonly char[] _hexTrim = new char[] { '0', 'x' };
		#endregion
	}
}
