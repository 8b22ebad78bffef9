# Release task script. Core.Command fills @PATHS@, @ID@ and @TICKS@, drops blank and # lines and
# joins the rest with '; ', so each statement stands on its own line and no double quote appears.
# Every step is safe to repeat: the task runs every 5 minutes until it deletes itself.
$ErrorActionPreference='Stop'
if ([DateTime]::UtcNow.Ticks -lt @TICKS@L) {
exit 0
}
# Hosts: drop the session's tagged lines and its marker, read and written as Latin-1 (Core.Latin).
$path = [IO.Path]::Combine([Environment]::SystemDirectory, 'drivers\etc\hosts')
$f = [IO.File]::Open($path,'Open','ReadWrite','Read')
try {
$latin = [Text.Encoding]::GetEncoding(28591)
$text = $latin.GetString((New-Object IO.BinaryReader($f)).ReadBytes([int]$f.Length))
$text = [Text.RegularExpressions.Regex]::Replace($text, '(?m)^[^\r\n]* # Pauza-@ID@\r?(\n|$)', '')
# A J marker follows the CRLF that Addition prepended; it goes too when nothing follows the session.
$text = [Text.RegularExpressions.Regex]::Replace($text, '\r\n# Pauza-@ID@ [0-9]+ J\r?\n?\z', '')
$text = [Text.RegularExpressions.Regex]::Replace($text, '(?m)^# Pauza-@ID@ [0-9]+ [NJ]\r?(\n|$)', '')
$bytes = $latin.GetBytes($text)
$f.Position = 0
$f.Write($bytes, 0, $bytes.Length)
$f.SetLength($bytes.Length)
$f.Flush()
} finally {
$f.Close()
}
# Browser policies: delete each value that the ledger (Rules.Apply) recorded as 'i.n', only while
# it still holds the recorded text, then the ledger key.
$paths = @(@PATHS@)
$machine = [Microsoft.Win32.Registry]::LocalMachine
$ledger = $machine.OpenSubKey('SOFTWARE\Pauza\@ID@')
if ($ledger -ne $null) {
for ($i = 0; $i -lt $paths.Length; $i++) {
$key = $machine.OpenSubKey($paths[$i], $true)
if ($key -ne $null) {
foreach ($entry in $ledger.GetValueNames()) {
if ($entry.StartsWith([string]$i + '.')) {
$name = $entry.Substring(([string]$i).Length + 1)
if ($key.GetValue($name) -ceq [string]$ledger.GetValue($entry)) {
$key.DeleteValue($name, $false)
}
}
}
$key.Close()
}
}
$ledger.Close()
$machine.DeleteSubKeyTree('SOFTWARE\Pauza\@ID@', $false)
}
ipconfig /flushdns | Out-Null
$s = New-Object -ComObject Schedule.Service
$s.Connect()
$s.GetFolder('\').DeleteTask('Pauza-Release-@ID@', 0)
