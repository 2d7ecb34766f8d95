#!/usr/bin/python3
"""Stand-in for the user's mail server: an SMTP server on 127.0.0.1 (Debian's python3-aiosmtpd)
that requires login, as the program always logs in, and accepts only the user and password it
is started with. It prints each message it receives.

    /usr/bin/python3 stubs/smtp.py [--port 2525] [--user booker] [--password secret]
"""
import argparse
import logging
import time
import warnings
from email import message_from_bytes, policy

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword


class Printer:
    async def handle_DATA(self, server, session, envelope):
        message = message_from_bytes(envelope.content, policy=policy.default)
        print("smtp: from %s to %s" % (envelope.mail_from, ", ".join(envelope.rcpt_tos)))
        print("smtp: Subject: %s" % message["subject"])
        print(message.get_body(("plain",)).get_content().rstrip(), flush=True)
        return "250 Message accepted for delivery"


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=2525)
    parser.add_argument("--user", default="booker")
    parser.add_argument("--password", default="secret")
    args = parser.parse_args()
    warnings.simplefilter("ignore")
    logging.getLogger("mail.log").setLevel(logging.ERROR)

    def authenticate(server, session, envelope, mechanism, auth_data):
        ok = (isinstance(auth_data, LoginPassword) and auth_data.login.decode() == args.user
              and auth_data.password.decode() == args.password)
        # handled=False: the server itself sends the refusal (535) to a wrong login.
        return AuthResult(success=ok, handled=False)

    controller = Controller(Printer(), hostname="127.0.0.1", port=args.port, authenticator=authenticate,
                            auth_required=True, auth_require_tls=False)
    controller.start()
    print("smtp: serving on 127.0.0.1:%d for user %s" % (args.port, args.user), flush=True)
    while True:
        time.sleep(3600)


if __name__ == "__main__":
    main()
