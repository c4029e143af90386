namespace NationalInstruments.BluetoothDtm
{
    ///	<summary>
    ///	Specifies the mode that the test should use when receiving packets.
    ///	</summary>
    public enum BluetoothDtmModulationIndex : int
    {
     ///<summary>
    /// Standard
    ///</summary>
    Standard = 0,
     ///<summary>
    /// Stable
    ///</summary>
    Stable = 1,
    };
    ///	<summary>
    ///	This parameter controls the parity bit for the serial connection. Parity is an increasingly uncommon scheme for detecting errors in serial communication, and is rarely used in modern hardware.
    ///	</summary>
    public enum BluetoothDtmParity : int
    {
     ///<summary>
    /// No parity.
    ///</summary>
    None = 0,
     ///<summary>
    /// Odd parity. 
    ///</summary>
    Odd = 1,
     ///<summary>
    /// Even parity. 
    ///</summary>
    Even = 2,
     ///<summary>
    /// Mark parity.
    ///</summary>
    Mark = 3,
     ///<summary>
    /// Space parity. 
    ///</summary>
    Space = 4,
    };
    ///	<summary>
    ///	This parameter specifies the patterns carried in the payload.
    ///	</summary>
    public enum BluetoothDtmLEPatternType : int
    {
     ///<summary>
    /// PRBS9 sequence as described in Vol 6, Part F, Section 4.1.5 of the Bluetooth Specification (v4.0.0).
    ///</summary>
    Type_Prbs9 = 0,
     ///<summary>
    /// Packet payload is 11110000 pattern.
    ///</summary>
    Type_11110000 = 1,
     ///<summary>
    /// Packet payload data is 10101010 pattern.
    ///</summary>
    Type_10101010 = 2,
     ///<summary>
    /// PRBS15 sequence as described in Vol 2, Part E, Section 7.1.32 of the Bluetooth Specification (v4.1.0). 
    ///</summary>
    Type_Prbs15 = 3,
     ///<summary>
    /// Packet payload is 11111111 pattern.
    ///</summary>
    Type_11111111 = 4,
     ///<summary>
    /// Packet payload is 00000000 pattern.
    ///</summary>
    Type_00000000 = 5,
     ///<summary>
    /// Packet payload is 00001111 pattern.
    ///</summary>
    Type_00001111 = 6,
     ///<summary>
    /// Packet payload is 01010101 pattern.
    ///</summary>
    Type_01010101 = 7,
    };
    ///	<summary>
    ///	This parameter specifies the receiver PHY to use.
    ///	</summary>
    public enum BluetoothDtmReceiverPhy : int
    {
     ///<summary>
    /// The primary LE PHY ("Low Energy 1 Mbps") using 1 Mbps modulation.
    ///</summary>
    Phy_1Mbps = 1,
     ///<summary>
    /// The secondary LE PHY ("Low Energy 2 Mbps") using 2 Mbps modulation.
    ///</summary>
    Phy_2Mbps = 2,
     ///<summary>
    /// The long-range ("Low Energy Long Range") PHY mode.
    ///</summary>
    Phy_Coded = 3,
    };
    ///	<summary>
    ///	This parameter specifies the transmitter PHY to use.
    ///	</summary>
    public enum BluetoothDtmTransmitterPhy : int
    {
     ///<summary>
    /// The primary LE PHY ("Low Energy 1 Mbps") using 1 Mbps modulation.
    ///</summary>
    Phy_1Mbps = 1,
     ///<summary>
    /// The secondary LE PHY ("Low Energy 2 Mbps") using 2 Mbps modulation.
    ///</summary>
    Phy_2Mbps = 2,
     ///<summary>
    /// The long-range ("Low Energy Long Range") PHY mode with the coding rate of 1/8.
    ///</summary>
    Phy_Coded_125Kbps = 3,
     ///<summary>
    /// The long-range ("Low Energy Long Range") PHY mode with the coding rate of 1/2.
    ///</summary>
    Phy_Coded_500Kbps = 4,
    };
    ///	<summary>
    ///	This parameter specifies the mode that the test should to use.
    ///	</summary>
    public enum BluetoothDtmDirectionFindingMode : int
    {
     ///<summary>
    /// Direction finding is disabled.
    ///</summary>
    Disabled = 0,
     ///<summary>
    /// Angle of Arrival (AoA) mode.
    ///</summary>
    AngleOfArrival = 1,
     ///<summary>
    /// Angle of Departure (AoD) mode.
    ///</summary>
    AngleOfDeparture = 2,
    };
    ///	<summary>
    ///	This parameter controls which flow control method for the serial connection.
    ///	</summary>
    public enum BluetoothDtmFlowControl : int
    {
     ///<summary>
    /// No flow control.
    ///</summary>
    None = 0,
     ///<summary>
    /// XON/XOFF flow control.
    ///</summary>
    XOnXOff = 1 << 0,
     ///<summary>
    /// RTS/CTS flow control.
    ///</summary>
    RtsCts = 1 << 1,
     ///<summary>
    /// DTR/DSR flow control.
    ///</summary>
    DtrDsr = 1 << 2,
    };
    ///	<summary>
    ///	This parameter controls the number of stop bits sent at the end of a data frame. Most modern devices transmit with one stop bit, although some older devices also send two. 
    ///	</summary>
    public enum BluetoothDtmStopBits : int
    {
     ///<summary>
    /// 1.0 stop bit.
    ///</summary>
    StopBits1_0 = 10,
     ///<summary>
    /// 1.5 stop bits.
    ///</summary>
    StopBits1_5 = 15,
     ///<summary>
    /// 2 stop bits
    ///</summary>
    StopBits2_0 = 20,
    };
}
