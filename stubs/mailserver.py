# Mail server stand-in for Demo: Debian's aiosmtpd, run as "python3 -m aiosmtpd" with the same arguments,
# with its line-length limit raised so that the crash report mail (its HTML body on one line) is taken.
import aiosmtpd.main
import aiosmtpd.smtp

aiosmtpd.smtp.SMTP.line_length_limit = 1000000
aiosmtpd.main.main()
